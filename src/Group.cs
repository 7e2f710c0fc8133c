using System;
using System.Collections.ObjectModel;
using System.Xml;
using ColorValueType = WpfColorPicker.Base.ColorValueType;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// A DALI group of the gateway: its planned ECG channels, ETS colour setting and the status the
    /// device reports for it.
    /// <para>Group index space: 0..MAX_GROUP_COUNT-1 real groups, GROUP_SINGLE a channel without
    /// group, GROUP_UNASSIGNED a device ECG without channel, GROUP_MISSING no device.</para>
    /// </summary>
    public class Group : ControllerItem
    {
        /// <summary>
        /// Number of groups of the device
        /// </summary>
        public static readonly ushort MAX_GROUP_COUNT = 16;

        /// <summary>
        /// Number of entries of the group name table (a name takes two entries)
        /// </summary>
        public static readonly ushort MAX_GROUP_NAMES = (ushort)(2 * MAX_GROUP_COUNT);

        /// <summary>
        /// Group index of a channel without group
        /// </summary>
        public const int GROUP_SINGLE = 16;

        /// <summary>
        /// Group index of a device ECG that is not linked to a channel (device byte 0xFF)
        /// </summary>
        public const int GROUP_UNASSIGNED = 17;

        /// <summary>
        /// Group index of a slot without device
        /// </summary>
        public const int GROUP_MISSING = 255;

        /// <summary>
        /// Shared list object of unassigned channels
        /// </summary>
        public static readonly Group UNASSIGNED = new Group(null, GROUP_UNASSIGNED);

        /// <summary>
        /// Shared list object of single channels
        /// </summary>
        public static readonly Group SINGLES = new Group(null, GROUP_SINGLE);

        private const string XML_NODE = "Group";
        private const string XML_ATTR_DESCRIPTION = "description";
        private const string XML_ATTR_COLOR = "color";
        private const string XML_ATTR_COUPLE = "couple";

        private ColorSettings mEtsColorSetting;
        private int mCoupleIndex;
        private bool mLifeTimeExceeded;
        private byte mValue;
        private byte mEcgCount;
        private byte mConverterCount;
        private byte mLampFailCount;
        private byte mEcgFailCount;
        private byte mConverterFailCount;
        private byte mFailRate;
        private uint mOperatingHours;
        private ushort mServiceHours;

        public Group(DeviceWrapper theDevice, int theIndex) : base(theDevice, theIndex)
        {
            ECGList = new ObservableCollection<ECG>();
            mCoupleIndex = -1;
        }

        #region Static
        /// <summary>
        /// Maps the group byte of an ECG property record to a group index:
        /// 0..16 as is, 0xFF unassigned, anything else (0xFE) missing
        /// </summary>
        public static int ToIndex(byte theRawGroup)
        {
            if (theRawGroup <= GROUP_SINGLE)
                return theRawGroup;
            return theRawGroup == 0xFF ? GROUP_UNASSIGNED : GROUP_MISSING;
        }

        /// <summary>
        /// Maps a group index to the group byte of an ECG property record (inverse of ToIndex)
        /// </summary>
        internal static byte ToRaw(int theGroupIndex)
        {
            if (theGroupIndex >= 0 && theGroupIndex <= GROUP_SINGLE)
                return (byte)theGroupIndex;
            return theGroupIndex == GROUP_UNASSIGNED ? (byte)0xFF : (byte)0xFE;
        }

        /// <summary>
        /// True for a real group, the single group and the unassigned group
        /// </summary>
        public static bool IsValid(int theGroupIndex) => IsAssigned(theGroupIndex) || IsUnassigned(theGroupIndex);

        /// <summary>
        /// True for a real group 0..MAX_GROUP_COUNT-1
        /// </summary>
        public static bool IsAssigned(int theGroupIndex) => theGroupIndex >= 0 && theGroupIndex < MAX_GROUP_COUNT;

        /// <summary>
        /// True for the single group and the unassigned group
        /// </summary>
        public static bool IsUnassigned(int theGroupIndex) => theGroupIndex == GROUP_SINGLE || theGroupIndex == GROUP_UNASSIGNED;

        /// <summary>
        /// Colour kind of an ETS colour setting; coupled settings give their colour kind
        /// </summary>
        internal static ColorValueType ToColorValueType(ColorSettings theSetting)
        {
            switch (theSetting)
            {
                case ColorSettings.TunableWhite: return ColorValueType.TunableWhite;
                case ColorSettings.RGB:
                case ColorSettings.MasterRGB:
                case ColorSettings.SlaveRGB: return ColorValueType.RGB;
                case ColorSettings.RGBW:
                case ColorSettings.MasterRGBW:
                case ColorSettings.SlaveRGBW: return ColorValueType.RGBW;
                case ColorSettings.XY: return ColorValueType.XY;
                default: return ColorValueType.None;
            }
        }
        #endregion

        #region Planned data
        /// <summary>
        /// Gets the channels of the group
        /// </summary>
        public ObservableCollection<ECG> ECGList { get; }

        /// <summary>
        /// Gets the number of channels of the group
        /// </summary>
        public int MembersCount => ECGList.Count;

        /// <summary>
        /// Gets the ETS colour setting of the group
        /// </summary>
        public ColorSettings EtsColorSetting
        {
            get => mEtsColorSetting;
            private set
            {
                if (value != mEtsColorSetting)
                {
                    mEtsColorSetting = value;
                    NotifyPropertyChanged(nameof(EtsColorSetting));
                    NotifyPropertyChanged(nameof(DefaultColorType));
                }
            }
        }

        /// <summary>
        /// Gets the index of the coupled group of a master/slave setting; negative for none
        /// </summary>
        public int CoupleIndex
        {
            get => mCoupleIndex;
            private set
            {
                if (value != mCoupleIndex)
                {
                    mCoupleIndex = value;
                    NotifyPropertyChanged(nameof(CoupleIndex));
                }
            }
        }

        public override ColorValueType DefaultColorType => ToColorValueType(mEtsColorSetting);

        /// <summary>
        /// Puts the channel into this group (and out of its former one)
        /// </summary>
        public void AddECG(ECG theEcg)
        {
            if (theEcg.Group != null && theEcg.Group != this)
                theEcg.Group.RemoveECG(theEcg);
            if (!ECGList.Contains(theEcg))
            {
                ECGList.Add(theEcg);
                NotifyPropertyChanged(nameof(MembersCount));
            }
            theEcg.SetGroup(IsAssigned(Index) ? this : null);
        }

        /// <summary>
        /// Takes the channel out of the group list
        /// </summary>
        internal void RemoveECG(ECG theEcg)
        {
            if (ECGList.Remove(theEcg))
                NotifyPropertyChanged(nameof(MembersCount));
        }
        #endregion

        #region Status data
        /// <summary>
        /// Gets or sets whether a lamp of the group has passed its lifetime
        /// </summary>
        public bool LifeTimeExceeded
        {
            get => mLifeTimeExceeded;
            set { mLifeTimeExceeded = value; NotifyPropertyChanged(nameof(LifeTimeExceeded)); }
        }

        /// <summary>
        /// Gets or sets the level of the group in percent
        /// </summary>
        public byte Value
        {
            get => mValue;
            set { mValue = value; NotifyPropertyChanged(nameof(Value)); }
        }

        /// <summary>
        /// Gets or sets the number of ECGs of the group on the device
        /// </summary>
        public byte EcgCount
        {
            get => mEcgCount;
            set { mEcgCount = value; NotifyPropertyChanged(nameof(EcgCount)); }
        }

        /// <summary>
        /// Gets or sets the number of converters (emergency ECGs) of the group
        /// </summary>
        public byte ConverterCount
        {
            get => mConverterCount;
            set { mConverterCount = value; NotifyPropertyChanged(nameof(ConverterCount)); }
        }

        /// <summary>
        /// Gets or sets the number of failed lamps of the group
        /// </summary>
        public byte LampFailCount
        {
            get => mLampFailCount;
            set { mLampFailCount = value; NotifyPropertyChanged(nameof(LampFailCount)); }
        }

        /// <summary>
        /// Gets or sets the number of failed ECGs of the group
        /// </summary>
        public byte EcgFailCount
        {
            get => mEcgFailCount;
            set { mEcgFailCount = value; NotifyPropertyChanged(nameof(EcgFailCount)); }
        }

        /// <summary>
        /// Gets or sets the number of failed converters of the group
        /// </summary>
        public byte ConverterFailCount
        {
            get => mConverterFailCount;
            set { mConverterFailCount = value; NotifyPropertyChanged(nameof(ConverterFailCount)); }
        }

        /// <summary>
        /// Gets or sets the failure rate of the group in percent
        /// </summary>
        public byte FailRate
        {
            get => mFailRate;
            set { mFailRate = value; NotifyPropertyChanged(nameof(FailRate)); }
        }

        /// <summary>
        /// Gets the operating hours of the group
        /// </summary>
        public uint OperatingHours => mOperatingHours;

        /// <summary>
        /// Gets the operating hours since the last service
        /// </summary>
        public ushort ServiceHours => mServiceHours;

        /// <summary>
        /// Sets the operating hours and the hours since the last service
        /// </summary>
        public void SetOperationTime(uint theOperatingHours, ushort theServiceHours)
        {
            mOperatingHours = theOperatingHours;
            mServiceHours = theServiceHours;
            NotifyPropertyChanged(nameof(OperatingHours));
            NotifyPropertyChanged(nameof(ServiceHours));
        }
        #endregion

        /// <summary>
        /// Clears the status data and takes the ETS parameters again
        /// </summary>
        public void Init()
        {
            LifeTimeExceeded = false;
            Value = 0;
            EcgCount = 0;
            ConverterCount = 0;
            LampFailCount = 0;
            EcgFailCount = 0;
            ConverterFailCount = 0;
            FailRate = 0;
            SetOperationTime(0, 0);
            ApplyParameters();
        }

        /// <summary>
        /// Writes index, name, colour setting and coupled group
        /// </summary>
        public XmlNode ToXml(DeviceWrapper theDevice, XmlDocument theDoc)
        {
            XmlElement element = theDoc.CreateElement(XML_NODE);
            element.SetAttribute(XML_ATTR_INDEX, Index.ToString());
            element.SetAttribute(XML_ATTR_DESCRIPTION, Description ?? string.Empty);
            element.SetAttribute(XML_ATTR_COLOR, ((int)mEtsColorSetting).ToString());
            element.SetAttribute(XML_ATTR_COUPLE, mCoupleIndex.ToString());
            return element;
        }

        /// <summary>
        /// Reads the element written by ToXml (also used for the old format). Colour setting and
        /// coupled group are taken only where no ETS parameter plans them.
        /// </summary>
        public void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            if (theElement.HasAttribute(XML_ATTR_DESCRIPTION))
                Description = theElement.GetAttribute(XML_ATTR_DESCRIPTION);
            if (!HasParameter(ETSParameters.NORM_PARAM_COLOR))
                EtsColorSetting = (ColorSettings)Utils.ReadIntAttribute(theElement, XML_ATTR_COLOR, (int)mEtsColorSetting);
            if (!HasParameter(ETSParameters.NORM_PARAM_GROUP_COUPLE))
                CoupleIndex = Utils.ReadIntAttribute(theElement, XML_ATTR_COUPLE, mCoupleIndex);
        }

        public override void Dispose()
        {
            ECGList.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Description: text; ColorSetting: ColorSettings value; CoupleGroup: 1-based group number, 0 none
        /// </summary>
        protected override void ApplyParameter(string theName, object theValue)
        {
            if (theName == ETSParameters.NORM_PARAM_DESCRIPTION)
                Description = theValue.ToString();
            else if (theName == ETSParameters.NORM_PARAM_COLOR)
                EtsColorSetting = (ColorSettings)Convert.ToInt32(theValue);
            else if (theName == ETSParameters.NORM_PARAM_GROUP_COUPLE)
                CoupleIndex = Convert.ToInt32(theValue) - 1;
        }
    }
}
