using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Attributes of an image's visible-light field of view.
    /// </summary>
    public interface IRImageCommonAttributes
    {
        /// <summary>Size of the field-of-view window in full-screen mode.</summary>
        Size FSModeFOVWindowSize { get; }
    }
}
