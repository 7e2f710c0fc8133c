using System;
using System.Xml;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Input slot of an ETS input controller
    /// </summary>
    public class EtsInstance : CommonViewModel, IEtsInput
    {
        /// <summary>
        /// Commissioning table: instance that is not the active target of its slot
        /// </summary>
        public const byte ETS_INST_EMPTY = 0xFE;
        /// <summary>
        /// Commissioning table: unused instance
        /// </summary>
        public const byte ETS_INST_UNASSIGNED = 0xFF;
        /// <summary>
        /// No device instance
        /// </summary>
        public const int ETS_ADDR_UNASSIGNED = -1;

        private readonly EtsInputController mOwner;
        private int mIndex;
        private int mRefIndex;
        private int mOriginIndex;
        private ControllerItem.CommissioningFlag mCommissionFlag;

        /// <summary>
        /// Konstruktor from an EtsInstance element; the slot goes to the end of the owner's list
        /// </summary>
        public EtsInstance(DeviceWrapper theDevice, XmlElement theElement, EtsInputController theOwner)
            : this(theOwner, theOwner.InputItems.Count, DevInputInstance.InstanceEnumType.Normal)
        {
            InitWithXml(theDevice, theElement);
        }

        /// <summary>
        /// Konstruktor of an unlinked slot
        /// </summary>
        public EtsInstance(EtsInputController theOwner, int theIndex, DevInputInstance.InstanceEnumType theKind)
            : this(theOwner, theIndex, ETS_ADDR_UNASSIGNED, theKind)
        {
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="theOwner">controller of the slot</param>
        /// <param name="theIndex">position in the controller's list</param>
        /// <param name="theAddress">index of the linked device instance or ETS_ADDR_UNASSIGNED</param>
        /// <param name="theKind">kind of instance</param>
        public EtsInstance(EtsInputController theOwner, int theIndex, int theAddress, DevInputInstance.InstanceEnumType theKind)
        {
            mOwner = theOwner;
            mIndex = theIndex;
            mRefIndex = theAddress;
            mOriginIndex = ETS_ADDR_UNASSIGNED;
            mCommissionFlag = ControllerItem.CommissioningFlag.NotAssigned;
            Kind = theKind;
        }

        /// <summary>
        /// True for the index of a device instance
        /// </summary>
        public static bool IsValidRef(int theIndex)
        {
            return theIndex >= 0 && theIndex < ETS_INST_EMPTY;
        }

        /// <summary>
        /// Position in the controller's list
        /// </summary>
        public int Index { get { return mIndex; } }

        /// <summary>
        /// Kind of instance
        /// </summary>
        public DevInputInstance.InstanceEnumType Kind { get; private set; }

        public ControllerItem.CommissioningFlag CommissionFlag
        {
            get { return mCommissionFlag; }
            set
            {
                if (value != mCommissionFlag)
                {
                    mCommissionFlag = value;
                    NotifyPropertyChanged("CommissionFlag");
                }
            }
        }

        public int RefIndex { get { return mRefIndex; } }

        public int OriginIndex { get { return mOriginIndex; } }

        public byte EtsIndex { get { return (byte)((mOwner.Index << 3) | (mOwner.Type & 0x07)); } }

        public byte Detail { get { return mOwner.ItemReference(mIndex); } }

        public byte CodedEtsInstanceCount { get { return mOwner.CodedInstanceCount; } }

        /// <summary>
        /// The device input instance this slot is linked to, if that instance links back
        /// </summary>
        public DevInputInstance LinkedItem
        {
            get
            {
                if (!IsValidRef(mRefIndex) || mOwner.Device == null)
                    return null;
                DevInputInstance instance = mOwner.Device.DevInstance(mRefIndex);
                return (instance != null && instance.LinkedItem == this) ? instance : null;
            }
        }

        public void SetCodedInstanceCount(byte theCode)
        {
            mOwner.SetCodedInstanceCount(theCode);
        }

        public void AssignTo(int theDeviceInstanceIndex)
        {
            if (theDeviceInstanceIndex != mRefIndex)
                LinkedItem?.Unlink();
            mRefIndex = theDeviceInstanceIndex;
            if (IsValidRef(mRefIndex))
                mOwner.Device?.DevInstance(mRefIndex)?.SetLink(this);
            NotifyPropertyChanged("RefIndex");
        }

        /// <summary>
        /// Sets the device instance the device has this slot linked to
        /// </summary>
        internal void SetOrigin(int theDeviceInstanceIndex)
        {
            if (theDeviceInstanceIndex != mOriginIndex)
            {
                mOriginIndex = theDeviceInstanceIndex;
                NotifyPropertyChanged("OriginIndex");
            }
        }

        /// <summary>
        /// Drops the link; with doNew also the origin and the commissioning state
        /// </summary>
        internal void ResetLink(bool doNew)
        {
            LinkedItem?.Unlink();
            mRefIndex = ETS_ADDR_UNASSIGNED;
            if (doNew)
            {
                mOriginIndex = ETS_ADDR_UNASSIGNED;
                CommissionFlag = ControllerItem.CommissioningFlag.NotAssigned;
            }
            NotifyPropertyChanged("RefIndex");
        }

        /// <summary>
        /// Takes the slot's current position in its controller's list
        /// </summary>
        public void NotifyPositionChanged()
        {
            int position = mOwner.InputItems.IndexOf(this);
            if (position >= 0)
                mIndex = position;
            NotifyPropertyChanged("Index");
            NotifyPropertyChanged("Detail");
        }

        public XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("EtsInstance");
            element.SetAttribute(ControllerItem.XML_ATTR_INDEX, mIndex.ToString());
            element.SetAttribute("flag", mCommissionFlag.ToString());
            element.SetAttribute("ref", mRefIndex.ToString());
            element.SetAttribute("origin", mOriginIndex.ToString());
            element.SetAttribute("kind", Kind.ToString());
            return element;
        }

        /// <summary>
        /// Reads state and links; the linked and origin device instances are pointed back at this slot.
        /// </summary>
        public void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            if (Enum.TryParse(theElement.GetAttribute("flag"), out ControllerItem.CommissioningFlag flag))
                CommissionFlag = flag;
            if (Enum.TryParse(theElement.GetAttribute("kind"), out DevInputInstance.InstanceEnumType kind))
                Kind = kind;
            mRefIndex = Utils.ReadIntAttribute(theElement, "ref", ETS_ADDR_UNASSIGNED);
            mOriginIndex = Utils.ReadIntAttribute(theElement, "origin", ETS_ADDR_UNASSIGNED);

            if (theDevice != null)
            {
                if (IsValidRef(mRefIndex))
                    theDevice.DevInstance(mRefIndex)?.SetLink(this);
                if (IsValidRef(mOriginIndex))
                    theDevice.DevInstance(mOriginIndex)?.SetOrigin(this);
            }
            NotifyPropertyChanged("RefIndex");
            NotifyPropertyChanged("OriginIndex");
        }
    }
}
