using System.ComponentModel;
using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// The palette of an image: its settings and whether isotherms or colour alarms are shown.
    /// PropertyChanged reports changes of the enabled state.
    /// </summary>
    public interface IRPalette : INotifyPropertyChanged
    {
        /// <summary>Scheme, scale and saturation settings.</summary>
        IRPaletteSettings Settings { get; }

        /// <summary>Isotherm settings.</summary>
        IRIsothermSettings IsothermSettings { get; }

        /// <summary>Colour alarm settings.</summary>
        IRColorAlarmSettings ColorAlarmSettings { get; }

        /// <summary>True when isotherms are shown.</summary>
        bool IsIsothermsEnabled { get; }

        /// <summary>True when colour alarms are shown.</summary>
        bool IsColorAlarmsEnabled { get; }

        /// <summary>Shows or hides the isotherm; it replaces a colour alarm.</summary>
        bool EnableIsotherms(bool enable);

        /// <summary>Shows (between the boundaries) or hides colour alarms; they replace the isotherm.</summary>
        bool EnableColorAlarms(bool enable);

        /// <summary>Colour the image shows a temperature in.</summary>
        Color GetPaletteColorForTemp(double dblTemp, TEMP_UNIT tu);

        /// <summary>Bar of the palette's scheme, requiredWidth by requiredHeight, hot end at the top or right.</summary>
        object GetPaletteBarBitmap(BITMAP_OBJECT_TYPE bmpType, bool vertical, Color borderColor, Color transparentColor, int requiredWidth, int requiredHeight);
    }
}
