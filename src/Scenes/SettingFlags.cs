using System;

namespace Dalie64.DcaApp.Scenes
{
    /// <summary>
    /// What a scene item or effect step sets on its group or ECG (3 bits, record byte 7)
    /// </summary>
    [Flags]
    public enum SettingFlags : byte
    {
        /// <summary>
        /// Nothing is set
        /// </summary>
        None = 0x00,
        /// <summary>
        /// The level (Value) is set
        /// </summary>
        Value = 0x01,
        /// <summary>
        /// The colour (ColorValue) is set
        /// </summary>
        Color = 0x02,
        /// <summary>
        /// The colour change fades in with the colour fade time instead of jumping
        /// </summary>
        FadeColor = 0x04
    }
}
