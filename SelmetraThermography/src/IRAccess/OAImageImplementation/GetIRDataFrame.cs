namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Gives the IR frame of the given index.
    /// </summary>
    public delegate IRDataFrame GetIRDataFrame(int frameIndex);
}
