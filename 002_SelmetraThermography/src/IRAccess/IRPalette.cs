using System.ComponentModel;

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
    }
}
