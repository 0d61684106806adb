namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Lens fitted to a camera.
    /// </summary>
    public enum IR_LENS_TYPE
    {
        /// <summary>No lens is known.</summary>
        IR_LENS_TYPE_INVALID_UNDEFINED = 0
    }
}
