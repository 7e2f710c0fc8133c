/*
 * Lists the functions a TplCmd writes as byte 1 of its event record; Utils.GetEnumDescription
 * shows their Description texts, and Utils.ToColorValueType gives each code its colour kind.
 */
using System.ComponentModel;

namespace Dalie64.DcaApp.Templates
{
    /// <summary>
    /// The predefined functions of a template command (record byte 1). Codes 0 and above 0x12 are
    /// no function.
    /// </summary>
    public enum TplFunc : byte
    {
        [Description("Switch off")]
        SwitchOff = 0x01,
        [Description("Switch on")]
        SwitchOn = 0x02,
        [Description("Brightness")]
        Brightness = 0x03,
        /// <summary>
        /// Colour temperature codes map to TunableWhite, so value bytes 0..1 hold Kelvin
        /// big-endian, for example 2700 K as 0x0A 0x8C.
        /// </summary>
        [Description("Colour temperature")]
        ColorTemperature = 0x04,
        [Description("Colour temperature and brightness")]
        ColorTemperatureBrightness = 0x05,
        [Description("RGB colour")]
        RGB = 0x06,
        [Description("RGB colour and brightness")]
        RGBBrightness = 0x07,
        [Description("RGBW colour")]
        RGBW = 0x08,
        [Description("RGBW colour and brightness")]
        RGBWBrightness = 0x09,
        /// <summary>
        /// XY value bytes hold x and y, each times 65535 and big-endian, as ColorValue.ToRaw writes
        /// them.
        /// </summary>
        [Description("XY colour")]
        XY = 0x0A,
        [Description("XY colour and brightness")]
        XYBrightness = 0x0B,
        [Description("Recall scene")]
        RecallScene = 0x0C,
        [Description("Start effect")]
        StartEffect = 0x0D,
        [Description("Stop effect")]
        StopEffect = 0x0E,
        [Description("Lock manual operation")]
        LockManual = 0x0F,
        [Description("Unlock manual operation")]
        UnlockManual = 0x10,
        [Description("Minimum brightness")]
        MinBrightness = 0x11,
        [Description("Maximum brightness")]
        MaxBrightness = 0x12
    }
}
