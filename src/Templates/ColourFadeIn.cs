namespace Dalie64.DcaApp.Templates
{
    /// <summary>
    /// Colour fade time, coded as the DALI fade time (0 = none, else 0.5 × √2^n seconds). Used as
    /// scene fade time, effect step byte 9 and template command byte 6.
    /// </summary>
    public enum ColourFadeIn : byte
    {
        None = 0,
        Sec0_7 = 1,
        Sec1_0 = 2,
        Sec1_4 = 3,
        Sec2_0 = 4,
        Sec2_8 = 5,
        Sec4_0 = 6,
        Sec5_7 = 7,
        Sec8_0 = 8,
        Sec11_3 = 9,
        Sec16_0 = 10,
        Sec22_6 = 11,
        Sec32_0 = 12,
        Sec45_3 = 13,
        Sec64_0 = 14,
        Sec90_5 = 15
    }
}
