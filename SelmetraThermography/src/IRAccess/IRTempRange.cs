namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// An adjustable temperature range with a low and a high boundary, read and written in
    /// TempUnits.
    /// </summary>
    public interface IRTempRange
    {
        /// <summary>Unit of the boundary values.</summary>
        TEMP_UNIT TempUnits { get; set; }

        /// <summary>Low boundary.</summary>
        double GetLowBoundaryTemp();

        /// <summary>Sets the low boundary and returns the value now in force.</summary>
        double SetLowBoundaryTemp(double newTemp);

        /// <summary>High boundary.</summary>
        double GetHighBoundaryTemp();

        /// <summary>Sets the high boundary and returns the value now in force.</summary>
        double SetHighBoundaryTemp(double newTemp);
    }
}
