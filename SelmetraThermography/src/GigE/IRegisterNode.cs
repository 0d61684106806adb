/*
 * Defines a GigE register node whose raw bytes are copied through a buffer, and which has an
 * address and a length.
 */
namespace Selmetra.Thermography.GigE
{
    public interface IRegisterNode
    {
        void Get(byte[] pBuffer, long Length);

        void Set(byte[] pBuffer, long Length);

        long GetAddress();

        long GetLength();
    }
}
