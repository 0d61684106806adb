namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Kinds of image source an image is loaded from.
    /// </summary>
    public enum ImageTypes
    {
        /// <summary>A radiometric still image in an .IS2 file.</summary>
        Image2 = 0,
        /// <summary>An .IS2 file holding only a visible-light image.</summary>
        VLImage2 = 1,
        /// <summary>An .IS2 file holding a movie.</summary>
        IS2MovieImage = 2,
        /// <summary>A movie in an .IS3 (Matroska) file.</summary>
        VideoEmbedded = 3,
        /// <summary>Frames streamed live from a camera.</summary>
        StreamingRealtime = 4,
        /// <summary>A Gemini image holding temperatures instead of energy counts.</summary>
        GeminiTemperature = 5
    }
}
