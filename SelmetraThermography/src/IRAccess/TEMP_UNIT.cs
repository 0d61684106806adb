namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Units in which temperatures are read and written.
    /// </summary>
    public enum TEMP_UNIT
    {
        CELSIUS = 0,
        FAHRENHEIT = 1,
        KELVIN = 2
    }
}
