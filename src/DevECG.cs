using System;
using System.Runtime.InteropServices;
using System.Xml;
using ColorValueType = WpfColorPicker.Base.ColorValueType;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// An ECG slot of the device (short address = index): what the device found on its DALI line,
    /// the group and ETS channel it is commissioned to, and its status.
    /// </summary>
    public class DevECG : CommonViewModel, IComparable<DevECG>
    {
        /// <summary>
        /// Number of ECG slots of the device
        /// </summary>
        public static readonly ushort MAX_ECG_COUNT = 64;

        /// <summary>
        /// Number of entries of the ECG name table (a name takes two entries)
        /// </summary>
        public static readonly ushort MAX_ECG_NAMES = (ushort)(2 * MAX_ECG_COUNT);

        /// <summary>
        /// ETS index value meaning "no channel"
        /// </summary>
        public const int UNASSIGNED_ADDR = 0xFF;

        // DALI device type of colour control gear (DT-8)
        private const int TYPE_COLOUR = 8;

        private const string XML_NODE = "DevECG";
        private const string XML_ATTR_TYPE = "type";
        private const string XML_ATTR_SUBTYPE = "subtype";
        private const string XML_ATTR_GROUP = "group";
        private const string XML_ATTR_ETS = "ets";
        private const string XML_ATTR_LONGADDRESS = "longaddress";
        private const string XML_ATTR_MINVALUE = "minvalue";
        private const string XML_ATTR_MINCOLORTEMP = "mincolortemp";
        private const string XML_ATTR_MAXCOLORTEMP = "maxcolortemp";
        private const string XML_ATTR_GTIN = "gtin";

        /// <summary>
        /// Device state of an ECG (byte 1 of its status record)
        /// </summary>
        public enum DeviceStates : byte
        {
            Ok = 0,
            LampFailure = 1,
            EcgFailure = 2,
            NoResponse = 3
        }

        /// <summary>
        /// ECG property record and commissioning record: type, subtype, group byte
        /// (Group.ToRaw), ETS index
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SyncProperty
        {
            public byte Type;
            public byte SubType;
            public byte Group;
            public byte EtsIndex;
        }

        /// <summary>
        /// ECG static record: long address 24 bit most significant byte first, minimum level,
        /// minimum and maximum colour temperature (host order, little-endian)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct StaticProperty
        {
            public byte LongAddressHigh;
            public byte LongAddressMiddle;
            public byte LongAddressLow;
            public byte MinValue;
            public ushort MinColorTemp;
            public ushort MaxColorTemp;
        }

        private int mType;
        private byte mSubType;
        private int mGroupIndex;
        private int mEtsIndex;
        private bool mIsAssigned;
        private DeviceStates mState;
        private byte mValue;
        private int mLongAddress;
        private byte mMinValue;
        private ushort mMinColorTemp;
        private ushort mMaxColorTemp;
        private ulong mGTIN;
        private uint mOperatingHours;
        private ushort mServiceHours;

        public DevECG(DeviceWrapper theDevice, int theIndex)
        {
            Index = theIndex;
            Init();
        }

        #region Static
        /// <summary>
        /// True for a short address of an ECG slot
        /// </summary>
        public static bool IsValid(byte theAddress) => theAddress < MAX_ECG_COUNT;
        #endregion

        #region Properties
        /// <summary>
        /// Gets the short address of the slot
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// Gets the 1-based number shown to the user
        /// </summary>
        public int Number => Index + 1;

        /// <summary>
        /// Gets or sets the DALI device type (0xFF none)
        /// </summary>
        public int Type
        {
            get => mType;
            set { if (value != mType) { mType = value; NotifyPropertyChanged(nameof(Type)); } }
        }

        /// <summary>
        /// Gets or sets the DT-8 colour type bits: bit0 XY, bit1 tunable white, bit2 RGB, bit3 RGBW
        /// </summary>
        public byte SubType
        {
            get => mSubType;
            set { if (value != mSubType) { mSubType = value; NotifyPropertyChanged(nameof(SubType)); } }
        }

        /// <summary>
        /// Gets or sets the group index (see Group)
        /// </summary>
        public int GroupIndex
        {
            get => mGroupIndex;
            set
            {
                if (value != mGroupIndex)
                {
                    mGroupIndex = value;
                    NotifyPropertyChanged(nameof(GroupIndex));
                    NotifyPropertyChanged(nameof(Exists));
                }
            }
        }

        /// <summary>
        /// Gets or sets the index of the linked ETS channel, UNASSIGNED_ADDR for none
        /// </summary>
        public int EtsIndex
        {
            get => mEtsIndex;
            set { if (value != mEtsIndex) { mEtsIndex = value; NotifyPropertyChanged(nameof(EtsIndex)); } }
        }

        /// <summary>
        /// Gets or sets whether a channel is linked to this device ECG; never while the ETS index names no channel
        /// </summary>
        public bool IsAssigned
        {
            get => mIsAssigned && mEtsIndex >= 0 && mEtsIndex < MAX_ECG_COUNT;
            set { if (value != mIsAssigned) { mIsAssigned = value; NotifyPropertyChanged(nameof(IsAssigned)); } }
        }

        /// <summary>
        /// Gets whether the device found an ECG at this address
        /// </summary>
        public bool Exists => mGroupIndex != Group.GROUP_MISSING;

        /// <summary>
        /// Gets or sets the device state
        /// </summary>
        public DeviceStates State
        {
            get => mState;
            set { if (value != mState) { mState = value; NotifyPropertyChanged(nameof(State)); } }
        }

        /// <summary>
        /// Gets or sets the level in percent
        /// </summary>
        public byte Value
        {
            get => mValue;
            set { if (value != mValue) { mValue = value; NotifyPropertyChanged(nameof(Value)); } }
        }

        /// <summary>
        /// Gets or sets the 24 bit long address (0xFFFFFF none)
        /// </summary>
        public int LongAddress
        {
            get => mLongAddress;
            set { if (value != mLongAddress) { mLongAddress = value; NotifyPropertyChanged(nameof(LongAddress)); } }
        }

        /// <summary>
        /// Gets or sets the minimum level
        /// </summary>
        public byte MinValue
        {
            get => mMinValue;
            set { if (value != mMinValue) { mMinValue = value; NotifyPropertyChanged(nameof(MinValue)); } }
        }

        /// <summary>
        /// Gets or sets the minimum colour temperature
        /// </summary>
        public ushort MinColorTemp
        {
            get => mMinColorTemp;
            set { if (value != mMinColorTemp) { mMinColorTemp = value; NotifyPropertyChanged(nameof(MinColorTemp)); } }
        }

        /// <summary>
        /// Gets or sets the maximum colour temperature
        /// </summary>
        public ushort MaxColorTemp
        {
            get => mMaxColorTemp;
            set { if (value != mMaxColorTemp) { mMaxColorTemp = value; NotifyPropertyChanged(nameof(MaxColorTemp)); } }
        }

        /// <summary>
        /// Gets or sets the GTIN (product number, 48 bit)
        /// </summary>
        public ulong GTIN
        {
            get => mGTIN;
            set { if (value != mGTIN) { mGTIN = value; NotifyPropertyChanged(nameof(GTIN)); } }
        }

        /// <summary>
        /// Gets the operating hours
        /// </summary>
        public uint OperatingHours => mOperatingHours;

        /// <summary>
        /// Gets the operating hours since the last service
        /// </summary>
        public ushort ServiceHours => mServiceHours;
        #endregion

        #region Methods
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

        /// <summary>
        /// Gets whether the ECG can show the colour kind of an ETS colour setting
        /// </summary>
        public bool SupportsColorType(ColorSettings theSetting) => SupportsColorType(Group.ToColorValueType(theSetting));

        /// <summary>
        /// Gets whether the ECG can show every colour kind of the value (NoColor and None always)
        /// </summary>
        public bool SupportsColorType(ColorValueType theType)
        {
            ColorValueType wanted = theType & ~ColorValueType.None;
            return (wanted & ~SupportedColorTypes) == ColorValueType.NoColor;
        }

        // colour kinds of a DT-8 ECG from its subtype bits; an RGBW ECG also shows RGB
        private ColorValueType SupportedColorTypes
        {
            get
            {
                ColorValueType types = ColorValueType.NoColor;
                if (mType == TYPE_COLOUR && mSubType != 0xFF)
                {
                    if ((mSubType & 0x01) != 0)
                        types |= ColorValueType.XY;
                    if ((mSubType & 0x02) != 0)
                        types |= ColorValueType.TunableWhite;
                    if ((mSubType & 0x0C) != 0)
                        types |= ColorValueType.RGB;
                    if ((mSubType & 0x08) != 0)
                        types |= ColorValueType.RGBW;
                }
                return types;
            }
        }

        /// <summary>
        /// Gets the ECG property record (EVG_Prop layout)
        /// </summary>
        public byte[] ToPropertyBytes() => Utils.ToByteArray(ToSyncProperty());

        /// <summary>
        /// Gets the commissioning record (same layout as the ECG property record)
        /// </summary>
        public SyncProperty ToSyncProperty()
        {
            return new SyncProperty
            {
                Type = (byte)mType,
                SubType = mSubType,
                Group = Group.ToRaw(mGroupIndex),
                EtsIndex = (byte)mEtsIndex
            };
        }

        /// <summary>
        /// Gets the static record (EVG_Static layout)
        /// </summary>
        public StaticProperty ToStaticProperty()
        {
            return new StaticProperty
            {
                LongAddressHigh = (byte)(mLongAddress >> 16),
                LongAddressMiddle = (byte)(mLongAddress >> 8),
                LongAddressLow = (byte)mLongAddress,
                MinValue = mMinValue,
                MinColorTemp = mMinColorTemp,
                MaxColorTemp = mMaxColorTemp
            };
        }

        /// <summary>
        /// Resets the slot to "no device": no type, missing group, no channel, no data
        /// </summary>
        public void Init()
        {
            Type = 0xFF;
            SubType = 0xFF;
            GroupIndex = Group.GROUP_MISSING;
            EtsIndex = UNASSIGNED_ADDR;
            IsAssigned = false;
            State = DeviceStates.Ok;
            Value = 0;
            LongAddress = 0xFFFFFF;
            MinValue = 0;
            MinColorTemp = 0;
            MaxColorTemp = 0;
            GTIN = 0;
            SetOperationTime(0, 0);
        }

        /// <summary>
        /// Raises PropertyChanged for all properties
        /// </summary>
        public void DispatchNotifications()
        {
            NotifyPropertyChanged(string.Empty);
        }

        public int CompareTo(DevECG other) => Index.CompareTo(other.Index);

        /// <summary>
        /// Writes index, type, subtype, group index, ETS index, long address, minimum level, colour
        /// temperatures and GTIN
        /// </summary>
        public XmlNode ToXml(DeviceWrapper theDevice, XmlDocument theDoc)
        {
            XmlElement element = theDoc.CreateElement(XML_NODE);
            element.SetAttribute(ControllerItem.XML_ATTR_INDEX, Index.ToString());
            element.SetAttribute(XML_ATTR_TYPE, mType.ToString());
            element.SetAttribute(XML_ATTR_SUBTYPE, mSubType.ToString());
            element.SetAttribute(XML_ATTR_GROUP, mGroupIndex.ToString());
            element.SetAttribute(XML_ATTR_ETS, mEtsIndex.ToString());
            element.SetAttribute(XML_ATTR_LONGADDRESS, mLongAddress.ToString());
            element.SetAttribute(XML_ATTR_MINVALUE, mMinValue.ToString());
            element.SetAttribute(XML_ATTR_MINCOLORTEMP, mMinColorTemp.ToString());
            element.SetAttribute(XML_ATTR_MAXCOLORTEMP, mMaxColorTemp.ToString());
            element.SetAttribute(XML_ATTR_GTIN, mGTIN.ToString());
            return element;
        }

        /// <summary>
        /// Reads the element written by ToXml; missing attributes keep their values
        /// </summary>
        public void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            if (int.TryParse(theElement.GetAttribute(XML_ATTR_TYPE), out int type))
                Type = type;
            if (byte.TryParse(theElement.GetAttribute(XML_ATTR_SUBTYPE), out byte subType))
                SubType = subType;
            if (int.TryParse(theElement.GetAttribute(XML_ATTR_GROUP), out int group))
                GroupIndex = group;
            if (int.TryParse(theElement.GetAttribute(XML_ATTR_ETS), out int ets))
                EtsIndex = ets;
            if (int.TryParse(theElement.GetAttribute(XML_ATTR_LONGADDRESS), out int longAddress))
                LongAddress = longAddress;
            if (byte.TryParse(theElement.GetAttribute(XML_ATTR_MINVALUE), out byte minValue))
                MinValue = minValue;
            if (ushort.TryParse(theElement.GetAttribute(XML_ATTR_MINCOLORTEMP), out ushort minColorTemp))
                MinColorTemp = minColorTemp;
            if (ushort.TryParse(theElement.GetAttribute(XML_ATTR_MAXCOLORTEMP), out ushort maxColorTemp))
                MaxColorTemp = maxColorTemp;
            if (ulong.TryParse(theElement.GetAttribute(XML_ATTR_GTIN), out ulong gtin))
                GTIN = gtin;
        }
        #endregion
    }
}
