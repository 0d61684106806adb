/*
 * Event data for IrImageSource.RenderVisibleFrameReceived, holding one frame's pixels as an int
 * grid.
 */
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using System;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public class VisibleFrameEventArgs : EventArgs
    {
        public int[,] PixelData { get; set; }

    }
}
