/*
 * Defines raw byte reads and writes at a long address for a given length.
 */
namespace Selmetra.Thermography.GigE
{
    public interface IPort
    {
        void Read(byte[] pBuffer, long Address, long Length);
        void Write(byte[] pBuffer, long Address, long Length);
    }
}
