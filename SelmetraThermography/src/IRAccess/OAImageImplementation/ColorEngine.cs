namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Gives the colour maps of an image's frames.
    /// </summary>
    public interface ColorEngine
    {
        /// <summary>The colour map of the given frame, or null.</summary>
        ColorMapper GetColorMap(int frameIndex);
    }
}
