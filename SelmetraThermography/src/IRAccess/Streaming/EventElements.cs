namespace Selmetra.Thermography.IRAccess.Streaming
{
    //
    // Summary:
    //     The following enumeration describes the type(s) of content that can be present
    //     in a given event from a streaming network device.
    public enum EventElements : ushort
    {
        //
        // Summary:
        //     Returns all available elements in the streaming event.
        All = 0,
        //
        // Summary:
        //     Temperature data in celcius is included in the streaming event.
        TemperatureData_Celcius = 1,
        //
        // Summary:
        //     Raw IR sensor data is included in the streaming event.
        IR_PixelData_Energy = 3,
        //
        // Summary:
        //     An IR bitmap image is included in the streaming event.
        IR_Bitmap = 4,
        //
        // Summary:
        //     A visual spectrum bitmap image is included in the streaming event.
        VL_Bitmap = 6,
    };
}
