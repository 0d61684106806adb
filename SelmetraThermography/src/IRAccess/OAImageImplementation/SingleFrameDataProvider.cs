namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Gives the IR data of single frames.
    /// </summary>
    public interface SingleFrameDataProvider
    {
        /// <summary>The IR frame of the given index, or null.</summary>
        IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex);
    }
}
