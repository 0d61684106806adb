/*
 * Pairs a display name, fixed at construction, with a stream mode that can be changed later.
 */
namespace Selmetra.Thermography.IRAccess.Streaming
{
    public class StreamingMode
    {
        public StreamingMode(string name, StreamMode mode)
        {
            this.Name = name;
            this.Mode = mode;
        }


        public StreamMode Mode { get; set; }


        public string Name { get; private set; }
    }
}
