namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Kind of bitmap object the bitmap getters return.
    /// </summary>
    public enum BITMAP_OBJECT_TYPE
    {
    }
}
