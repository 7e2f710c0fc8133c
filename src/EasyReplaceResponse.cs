using System.ComponentModel;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Reply codes of the easy replacement (reply byte 1); each text is also the localization key
    /// </summary>
    public enum EasyReplaceResponse : byte
    {
        [Description("Dimmer selection activated. Please select the ECG to replace.")]
        DimmerSelectionActivated = 1,
        [Description("No new ECG found on the DALI line.")]
        NoNewEcgFound = 2,
        [Description("More than one new ECG found on the DALI line.")]
        MultipleNewEcgsFound = 3,
        [Description("The new ECG does not match the type of the replaced one.")]
        TypeMismatch = 4,
        [Description("No replacement possible.")]
        NoReplacementPossible = 5
    }
}
