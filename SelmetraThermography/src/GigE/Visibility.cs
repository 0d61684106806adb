/*
 * Ranks GigE node visibility levels as ushort codes from Invisible to Guru.
 */
namespace Selmetra.Thermography.GigE
{
    public enum Visibility : ushort
    {
        Invisible = 0,
        Beginner = 1,
        Expert = 2,
        Guru = 3
    }
}
