namespace Dalie64.DcaApp.Scenes
{
    /// <summary>
    /// Delay of an effect step before the next one starts (record byte 8 of an effect step)
    /// </summary>
    public enum TimeSpanEnum : byte
    {
        Immediate = 0,
        Ms100 = 1,
        Ms200 = 2,
        Ms500 = 3,
        Sec1 = 4,
        Sec2 = 5,
        Sec3 = 6,
        Sec5 = 7,
        Sec10 = 8,
        Sec15 = 9,
        Sec20 = 10,
        Sec30 = 11,
        Sec45 = 12,
        Min1 = 13,
        Min2 = 14,
        Min5 = 15,
        Min10 = 16,
        Min15 = 17,
        Min30 = 18,
        Hour1 = 19
    }
}
