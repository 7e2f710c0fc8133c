namespace Dalie64.DcaApp
{
    /// <summary>
    /// Names of the device's ETS parameters. A parameter is named PREFIX_n_Name with the 1-based channel
    /// number n; the constants NORM_PARAM_* are the normalised names (Utils.ExtractParamName).
    /// </summary>
    public static class ETSParameters
    {
        public const string PREFIX_GROUP = "Group";
        public const string PREFIX_ECG = "ECG";
        public const string PREFIX_MD = "MD";
        public const string PREFIX_PB = "PB";
        public const string PREFIX_GI = "GI";
        public const string PREFIX_TPL = "TPL";

        /// <summary>
        /// Device parameters without a channel number
        /// </summary>
        public const string PARAM_NUM_ECGS = "NumECGs";
        public const string PARAM_NUM_MDS = "NumMDs";
        public const string PARAM_ENABLE_PBS = "EnablePushButtons";
        public const string PARAM_DISABLE_GIS = "DisableGenericInputs";

        public const string NORM_PARAM_DESCRIPTION = "Description";
        public const string NORM_PARAM_PB_NUMBUTTONS = "NumButtons";
        public const string NORM_PARAM_PB_NUMINST = "NumInstances";
        public const string NORM_PARAM_ECG_TYPE = "Type";
        public const string NORM_PARAM_ECG_GROUP = "Group";
        public const string NORM_PARAM_COLOR = "ColorSetting";
        public const string NORM_PARAM_GROUP_COUPLE = "CoupleGroup";
        public const string NORM_PARAM_MD_SENSORS = "Sensors";
        public const string NORM_PARAM_MD_PRESENCE = "NumPresence";
        public const string NORM_PARAM_MD_BRIGHTNESS = "NumBrightness";
        public const string NORM_PARAM_GI_NUMINST = "NumInstances";
        public const string NORM_PARAM_TPL_MODE = "Mode";
    }
}
