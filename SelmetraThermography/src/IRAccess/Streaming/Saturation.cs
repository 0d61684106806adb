namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// POCO like class that allows for UI and internal differences in naming saturation types (AUTO_SENSOR and AUTO_CAMERA appear
    /// differently in the ui) .
    /// </summary>
    public class Saturation
    {
        public string Name { get; private set; }
        public PaletteSaturationType Type { get; private set; }

        /// <summary>
        /// Name is the text shown in the UI and Type is the internal value. Neither changes after
        /// construction.
        /// </summary>
        public Saturation(string name, PaletteSaturationType type)
        {
            Name = name;
            Type = type;
        }

    }
}
