using System;
using System.Xml;
using ColorValueType = WpfColorPicker.Base.ColorValueType;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// A planned ETS ECG channel: its type, group and colour setting from the ETS parameters, and its
    /// link to an ECG found on the device.
    /// </summary>
    public class ECG : ControllerItem, IComparable<ECG>
    {
        // short address value meaning "no device ECG"
        private const int NO_ADDRESS = 0xFF;

        private const string XML_NODE = "ECG";
        private const string XML_ATTR_STATE = "state";
        private const string XML_ATTR_SHORTADDRESS = "shortaddress";
        private const string XML_ATTR_DEVICE = "device";
        private const string XML_ATTR_DESCRIPTION = "description";
        private const string XML_ATTR_TYPE = "type";
        private const string XML_ATTR_GROUP = "group";
        private const string XML_ATTR_COLOR = "color";

        private DevECG mDeviceEcg;
        private CommissioningFlag mStateFlag;
        private int mShortAddress;
        private int mType;
        private Group mGroup;
        private ColorSettings mColorSetting;

        public ECG(DeviceWrapper theDevice, int theIndex) : base(theDevice, theIndex)
        {
            mType = -1;
            mShortAddress = NO_ADDRESS;
            mStateFlag = CommissioningFlag.NotPresent;
        }

        /// <summary>
        /// Raised after the channel's type or group changed
        /// </summary>
        public event Func<object, EventArgs, bool> OnAfterParameterChanged;

        #region Planned data
        /// <summary>
        /// Gets the planned DALI device type; negative when the channel is not planned
        /// </summary>
        public int Type => mType;

        /// <summary>
        /// Gets the group of the channel, or null for a single channel
        /// </summary>
        public Group Group => mGroup;

        /// <summary>
        /// Gets whether the channel belongs to a group
        /// </summary>
        public bool HasGroup => mGroup != null;

        /// <summary>
        /// Gets the group index of the channel: its group, or GROUP_SINGLE
        /// </summary>
        public int GroupIndex => mGroup != null ? mGroup.Index : Group.GROUP_SINGLE;

        public override ColorValueType DefaultColorType => Group.ToColorValueType(mColorSetting);

        /// <summary>
        /// Gets the name shown for the channel
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Description) ? "ECG " + Number : Description;

        public override string Description
        {
            get => base.Description;
            set
            {
                base.Description = value;
                NotifyPropertyChanged(nameof(DisplayName));
            }
        }

        /// <summary>
        /// Takes the channel out of its group; it becomes a single channel
        /// </summary>
        public void UnlinkGroup()
        {
            if (mGroup != null)
            {
                mGroup.RemoveECG(this);
                SetGroup(null);
            }
        }

        /// <summary>
        /// Sets the group link (Group.AddECG keeps the group list)
        /// </summary>
        internal void SetGroup(Group theGroup)
        {
            if (theGroup != mGroup)
            {
                mGroup = theGroup;
                NotifyPropertyChanged(nameof(Group));
                NotifyPropertyChanged(nameof(GroupIndex));
                NotifyPropertyChanged(nameof(HasGroup));
                OnAfterParameterChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets whether the device ECG has the planned type
        /// </summary>
        public bool MatchType(DevECG theDevice) => theDevice != null && theDevice.Type == mType;
        #endregion

        #region Commissioning
        /// <summary>
        /// Gets or sets the linked device ECG; null for none. Linking points the device ECG back to
        /// this channel and takes its short address.
        /// </summary>
        public DevECG DeviceEcg
        {
            get => mDeviceEcg;
            set
            {
                if (value == mDeviceEcg)
                    return;
                // the former device ECG is released unless it already points to another channel
                if (mDeviceEcg != null && (mDeviceEcg.EtsIndex == Index || !DevECG.IsValid((byte)mDeviceEcg.EtsIndex)))
                    mDeviceEcg.IsAssigned = false;
                mDeviceEcg = value;
                if (value != null)
                {
                    value.EtsIndex = Index;
                    value.IsAssigned = true;
                }
                ShortAddress = value != null ? value.Index : NO_ADDRESS;
                NotifyPropertyChanged(nameof(DeviceEcg));
                NotifyPropertyChanged(nameof(IsAssigned));
            }
        }

        /// <summary>
        /// Gets whether the channel is linked to a device ECG
        /// </summary>
        public bool IsAssigned => mDeviceEcg != null;

        /// <summary>
        /// Gets or sets the commissioning state
        /// </summary>
        public CommissioningFlag StateFlag
        {
            get => mStateFlag;
            set
            {
                if (value != mStateFlag)
                {
                    mStateFlag = value;
                    NotifyPropertyChanged(nameof(StateFlag));
                }
            }
        }

        /// <summary>
        /// Gets or sets the short address of the linked device ECG; 0xFF for none
        /// </summary>
        public int ShortAddress
        {
            get => mShortAddress;
            set
            {
                if (value != mShortAddress)
                {
                    mShortAddress = value;
                    NotifyPropertyChanged(nameof(ShortAddress));
                }
            }
        }

        /// <summary>
        /// Drops the device link; type and group stay as they are
        /// </summary>
        public void InitSync()
        {
            mDeviceEcg = null;
            ShortAddress = NO_ADDRESS;
            StateFlag = mType >= 0 ? CommissioningFlag.NotAssigned : CommissioningFlag.NotPresent;
            NotifyPropertyChanged(nameof(DeviceEcg));
            NotifyPropertyChanged(nameof(IsAssigned));
        }
        #endregion

        /// <summary>
        /// Drops the device link and takes type, group, colour and name from the ETS parameters again
        /// </summary>
        public void Init()
        {
            ApplyParameters();
            InitSync();
            OnAfterParameterChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises PropertyChanged for all properties
        /// </summary>
        public void DispatchNotifications()
        {
            NotifyPropertyChanged(string.Empty);
        }

        public int CompareTo(ECG other) => Index.CompareTo(other.Index);

        #region XML
        /// <summary>
        /// Writes index, state flag, short address, device link index (255 none), name, and the
        /// planned type, group index and colour setting
        /// </summary>
        public XmlNode ToXml(DeviceWrapper theDevice, XmlDocument theDoc)
        {
            XmlElement element = theDoc.CreateElement(XML_NODE);
            element.SetAttribute(XML_ATTR_INDEX, Index.ToString());
            element.SetAttribute(XML_ATTR_STATE, mStateFlag.ToString());
            element.SetAttribute(XML_ATTR_SHORTADDRESS, mShortAddress.ToString());
            element.SetAttribute(XML_ATTR_DEVICE, (mDeviceEcg != null ? mDeviceEcg.Index : DevECG.UNASSIGNED_ADDR).ToString());
            element.SetAttribute(XML_ATTR_DESCRIPTION, Description ?? string.Empty);
            element.SetAttribute(XML_ATTR_TYPE, mType.ToString());
            element.SetAttribute(XML_ATTR_GROUP, GroupIndex.ToString());
            element.SetAttribute(XML_ATTR_COLOR, ((int)mColorSetting).ToString());
            return element;
        }

        /// <summary>
        /// Reads the element written by ToXml. The device link is restored as saved, without touching
        /// the device ECG's ETS index (Initialize compares the two). Type, group and colour are taken
        /// only where no ETS parameter plans them.
        /// </summary>
        public void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            ReadPlan(theDevice, theElement);
            if (Enum.TryParse(theElement.GetAttribute(XML_ATTR_STATE), out CommissioningFlag flag))
                StateFlag = flag;
            int device = Utils.ReadIntAttribute(theElement, XML_ATTR_DEVICE, DevECG.UNASSIGNED_ADDR);
            if (device >= 0 && DevECG.IsValid((byte)device))
            {
                mDeviceEcg = theDevice.DevECGs[device];
                mDeviceEcg.IsAssigned = true;
            }
            else
            {
                mDeviceEcg = null;
            }
            ShortAddress = Utils.ReadIntAttribute(theElement, XML_ATTR_SHORTADDRESS, NO_ADDRESS);
            NotifyPropertyChanged(nameof(DeviceEcg));
            NotifyPropertyChanged(nameof(IsAssigned));
        }

        /// <summary>
        /// Reads an entry of the old format's ETSECGs section. It holds the channel and the device ECG
        /// it was linked to (the old format has no device ECG section):
        /// <para>index, description, type, group, color - as in the current ECG element;</para>
        /// <para>shortaddress - the linked device ECG (255 none); devtype, devsubtype - its type and
        /// subtype; devgroup - its group index (0..15, 16 single, 17 unassigned, 255 missing);
        /// devets - the ETS index stored on the device (default: this channel).</para>
        /// A linked channel is taken as Assigned, else NotAssigned (planned) or NotPresent.
        /// </summary>
        public void InitWithOldXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            ReadPlan(theDevice, theElement);
            int address = Utils.ReadIntAttribute(theElement, XML_ATTR_SHORTADDRESS, NO_ADDRESS);
            if (address >= 0 && DevECG.IsValid((byte)address))
            {
                DevECG device = theDevice.DevECGs[address];
                device.Type = Utils.ReadIntAttribute(theElement, "devtype", device.Type);
                device.SubType = (byte)Utils.ReadIntAttribute(theElement, "devsubtype", device.SubType);
                device.GroupIndex = Utils.ReadIntAttribute(theElement, "devgroup", GroupIndex);
                device.EtsIndex = Utils.ReadIntAttribute(theElement, "devets", Index);
                device.IsAssigned = true;
                mDeviceEcg = device;
                ShortAddress = address;
                StateFlag = CommissioningFlag.Assigned;
                NotifyPropertyChanged(nameof(DeviceEcg));
                NotifyPropertyChanged(nameof(IsAssigned));
            }
            else
            {
                InitSync();
            }
        }

        // name, and the plan where no ETS parameter gives it
        private void ReadPlan(DeviceWrapper theDevice, XmlElement theElement)
        {
            if (theElement.HasAttribute(XML_ATTR_DESCRIPTION))
                Description = theElement.GetAttribute(XML_ATTR_DESCRIPTION);
            if (!HasParameter(ETSParameters.NORM_PARAM_ECG_TYPE))
                SetType(Utils.ReadIntAttribute(theElement, XML_ATTR_TYPE, mType));
            if (!HasParameter(ETSParameters.NORM_PARAM_ECG_GROUP))
                SetGroupIndex(theDevice, Utils.ReadIntAttribute(theElement, XML_ATTR_GROUP, GroupIndex));
            if (!HasParameter(ETSParameters.NORM_PARAM_COLOR))
                SetColorSetting((ColorSettings)Utils.ReadIntAttribute(theElement, XML_ATTR_COLOR, (int)mColorSetting));
        }
        #endregion

        #region ETS parameters
        /// <summary>
        /// Description: text; Type: DALI device type 0..254, 255 = channel not used;
        /// Group: 1-based group number, 0 = no group; ColorSetting: ColorSettings value
        /// </summary>
        protected override void ApplyParameter(string theName, object theValue)
        {
            if (theName == ETSParameters.NORM_PARAM_DESCRIPTION)
                Description = theValue.ToString();
            else if (theName == ETSParameters.NORM_PARAM_ECG_TYPE)
            {
                int type = Convert.ToInt32(theValue);
                SetType(type >= 0 && type < 0xFF ? type : -1);
            }
            else if (theName == ETSParameters.NORM_PARAM_ECG_GROUP)
                SetGroupIndex(mDevice, Convert.ToInt32(theValue) - 1);
            else if (theName == ETSParameters.NORM_PARAM_COLOR)
                SetColorSetting((ColorSettings)Convert.ToInt32(theValue));
        }

        private void SetType(int theType)
        {
            if (theType != mType)
            {
                mType = theType;
                NotifyPropertyChanged(nameof(Type));
                OnAfterParameterChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // a real group index joins that group, anything else makes a single channel
        private void SetGroupIndex(DeviceWrapper theDevice, int theGroupIndex)
        {
            if (Group.IsAssigned(theGroupIndex))
                theDevice.Groups[theGroupIndex].AddECG(this);
            else
                UnlinkGroup();
        }

        private void SetColorSetting(ColorSettings theSetting)
        {
            if (theSetting != mColorSetting)
            {
                mColorSetting = theSetting;
                NotifyPropertyChanged(nameof(DefaultColorType));
            }
        }
        #endregion

        public override void Dispose()
        {
            OnAfterParameterChanged = null;
            UnlinkGroup();
            mDeviceEcg = null;
            base.Dispose();
        }
    }
}
