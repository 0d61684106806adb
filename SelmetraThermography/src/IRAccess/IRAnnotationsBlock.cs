namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Annotations attached to an image or marker.
    /// </summary>
    public interface IRAnnotationsBlock
    {
    }
}
