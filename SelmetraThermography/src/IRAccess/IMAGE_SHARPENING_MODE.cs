namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Sharpening applied to fused images. The values are those of the integer switch that
    /// GetFusedBitmap takes (0: none, otherwise sharpened).
    /// </summary>
    public enum IMAGE_SHARPENING_MODE
    {
        /// <summary>No sharpening.</summary>
        NONE = 0,
        /// <summary>Edges of the visible-light image are drawn over the IR image.</summary>
        EDGESHARP = 1
    }
}
