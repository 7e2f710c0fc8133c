namespace Dalie64.DcaApp
{
    /// <summary>
    /// Firmware version of the device and the features it brings: the KNX scene map from version 2,
    /// live templates from version 3
    /// </summary>
    public class Firmware
    {
        /// <param name="theVersion">major and minor version byte as read from the device, or null</param>
        public Firmware(byte[] theVersion)
        {
            IsValid = theVersion != null && theVersion.Length >= 2;
            if (IsValid)
                Major = theVersion[0];
        }

        public bool IsValid { get; }

        public int Major { get; }

        public bool HasSceneKnxMap => IsValid && Major >= 2;

        public bool HasTemplates => IsValid && Major >= 3;
    }
}
