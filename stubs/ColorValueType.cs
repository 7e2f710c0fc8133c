// Stand-in for the colour kind enum of a WPF colour-picker library (WpfColorPicker.Base), which is not available here.
// Only the members the plug-in uses.
using System;
using System.ComponentModel;

namespace WpfColorPicker.Base
{
    /// <summary>
    /// Colour kinds as a flag set. NoColor is the empty set; None means "no colour setting" and is
    /// no colour kind of its own.
    /// </summary>
    [Flags]
    public enum ColorValueType : int
    {
        [Description("No colour")]
        NoColor = 0,
        [Description("Tunable white")]
        TunableWhite = 1,
        [Description("RGB")]
        RGB = 2,
        [Description("RGBW")]
        RGBW = 4,
        [Description("XY")]
        XY = 8,
        [Description("None")]
        None = 0x40
    }
}
