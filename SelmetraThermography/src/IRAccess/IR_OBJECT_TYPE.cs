namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Kind of object an annotations block belongs to.
    /// </summary>
    public enum IR_OBJECT_TYPE
    {
        /// <summary>An IR image.</summary>
        IRIMAGE = 0
    }
}
