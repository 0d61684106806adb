using System.ComponentModel;
using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Settings of an image's palette: scheme, temperature range, scaling, saturation colours and
    /// ultra-contrast mode. PropertyChanged reports each change.
    /// </summary>
    public interface IRPaletteSettings : INotifyPropertyChanged
    {
        /// <summary>Palette scheme.</summary>
        IR_PALETTE PaletteScheme { get; set; }

        /// <summary>Temperature range the palette spans.</summary>
        IRTempRange TempRange { get; }

        /// <summary>True when the range follows the frame's lowest and highest temperature.</summary>
        bool AutoscaleMode { get; set; }

        /// <summary>True when the palette is stretched by the ultra-contrast histogram.</summary>
        bool UltraContrastMode { get; }

        /// <summary>Colour of temperatures below the range; false when saturation colours are off.</summary>
        bool GetLowTempSaturationColor(out Color saturationColor);

        /// <summary>Colour of temperatures above the range.</summary>
        bool GetHighTempSaturationColor(out Color saturationColor);

        /// <summary>True when temperatures outside the range get saturation colours.</summary>
        bool AreSaturationColorsInUse { get; }

        /// <summary>True when the scheme's standard saturation colours are in use.</summary>
        bool AreStdSaturationColorsInUse { get; }

        /// <summary>Switches saturation colours on (standard colours) or off.</summary>
        void EnableSaturationColors(bool enable);

        /// <summary>Selects the scheme's standard saturation colours.</summary>
        void SelectStdSaturationColors();

        /// <summary>Sets the low and high saturation colours.</summary>
        void SetSaturationColors(Color lowSaturationColor, Color highSaturationColor);
    }
}
