namespace Dalie64.DcaApp
{
    /// <summary>
    /// ETS colour setting of a group or channel (value of the ETS parameter "ColorSetting").
    /// The coupled master/slave settings come after MasterRGB, all others before it.
    /// </summary>
    public enum ColorSettings
    {
        None,
        TunableWhite,
        RGB,
        RGBW,
        XY,
        MasterRGB,
        SlaveRGB,
        MasterRGBW,
        SlaveRGBW
    }
}
