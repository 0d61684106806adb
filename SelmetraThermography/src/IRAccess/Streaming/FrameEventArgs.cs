/*
 * Event data for IrImageSource.RenderFrameReceived, carrying one frame as a float temperature
 * grid, two int pixel grids and a rendered image.
 */
using System.Drawing;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public class FrameEventArgs : System.EventArgs
    {
        public float[,]  TemperatureData_Celcius { get; set; }
        public int[,] PixelData_Color { get; set; }
        public int[,] PixelData_Energy { get; set; }
        public Image FrameBitmap { get; set; }
    }
}
