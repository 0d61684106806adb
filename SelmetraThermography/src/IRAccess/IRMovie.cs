namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// The movie held by an image.
    /// </summary>
    public interface IRMovie
    {
        /// <summary>One entry per IR frame, in frame order; null when the image is no movie.</summary>
        FrameMapEntry[] GetFrameMap();

        /// <summary>Frames per second from the frame map's times; 0 with fewer than two frames.</summary>
        int GetFramesPerSecond();
    }
}
