namespace Dalie64.DcaApp
{
    /// <summary>
    /// One instance slot of the device (instance, status and commissioning tables share the slot
    /// index). It belongs to the device input given by its short address.
    /// </summary>
    public class DevInputInstance : CommonViewModel
    {
        /// <summary>
        /// Kind of an ETS input slot
        /// </summary>
        public enum InstanceEnumType
        {
            Normal
        }

        /// <summary>
        /// Number of instance slots on the device
        /// </summary>
        public static readonly ushort MAX_INSTANCE_COUNT = 128;
        /// <summary>
        /// Instance numbers and start indexes below this are real
        /// </summary>
        public const int MAX_INSTANCE_VAL = 0x80;
        /// <summary>
        /// Byte 0 of an instance record that ends the list of an input
        /// </summary>
        public const byte INST_LAST = 0xFF;

        private readonly int mIndex;
        private byte mShortAddress;
        private byte mInstanceNumber;
        private IEtsInput mLinkedItem;
        private IEtsInput mOriginTarget;
        private byte mState;
        private ushort mValue;

        /// <summary>
        /// Konstruktor of an empty slot
        /// </summary>
        public DevInputInstance(int theIndex)
        {
            mIndex = theIndex;
            Init();
        }

        /// <summary>
        /// Konstruktor from bytes 0–3 of an instance record and the ETS slot the device links it to
        /// </summary>
        public DevInputInstance(int theIndex, byte theInput, byte theInstanceNumber, byte theInstanceType,
                                byte theEventFilter, IEtsInput theLinked) : this(theIndex)
        {
            UpdateInstance(theInput, theInstanceNumber, theInstanceType, theEventFilter, theLinked);
        }

        /// <summary>
        /// Slot index on the device
        /// </summary>
        public int Index { get { return mIndex; } }

        /// <summary>
        /// Index of the device input (record byte 0)
        /// </summary>
        public int ShortAddress { get { return mShortAddress; } }

        /// <summary>
        /// Instance number within the input device (record byte 1)
        /// </summary>
        public int InstanceNumber { get { return mInstanceNumber; } }

        /// <summary>
        /// Instance type of the input device (record byte 2)
        /// </summary>
        public byte InstanceType { get; private set; }

        /// <summary>
        /// Event filter of the instance (record byte 3)
        /// </summary>
        public byte EventFilter { get; private set; }

        /// <summary>
        /// The ETS slot linked to this instance
        /// </summary>
        public IEtsInput LinkedItem { get { return mLinkedItem; } }

        /// <summary>
        /// The ETS slot the device had linked to this instance
        /// </summary>
        public IEtsInput OriginTarget { get { return mOriginTarget; } }

        /// <summary>
        /// Live state (status table byte 0)
        /// </summary>
        public byte State { get { return mState; } }

        /// <summary>
        /// Live value (status table bytes 1–2)
        /// </summary>
        public ushort Value { get { return mValue; } }

        /// <summary>
        /// Empty slot: no input, no links, no state
        /// </summary>
        public void Init()
        {
            SetProperties(INST_LAST, 0xFF, 0xFF, 0xFF);
            SetLink(null);
            SetOrigin(null);
            UpdateInstanceStates(0, 0);
        }

        /// <summary>
        /// Takes a record read from the device: bytes 0–3 and the ETS slot it links to, which becomes
        /// both the link and the origin. A slot without an origin takes this instance as origin.
        /// </summary>
        public void UpdateInstance(byte theInput, byte theInstanceNumber, byte theInstanceType, byte theEventFilter,
                                   IEtsInput theLinked)
        {
            SetProperties(theInput, theInstanceNumber, theInstanceType, theEventFilter);
            SetOrigin(theLinked);
            SetLink(theLinked);
            if (theLinked is EtsInstance instance && !EtsInstance.IsValidRef(instance.OriginIndex))
                instance.SetOrigin(mIndex);
        }

        /// <summary>
        /// Sets bytes 0–3 of the record, leaving the links as they are
        /// </summary>
        internal void SetProperties(byte theInput, byte theInstanceNumber, byte theInstanceType, byte theEventFilter)
        {
            mShortAddress = theInput;
            mInstanceNumber = theInstanceNumber;
            InstanceType = theInstanceType;
            EventFilter = theEventFilter;
            NotifyPropertyChanged("InstanceNumber");
        }

        /// <summary>
        /// Takes the live state from the status table
        /// </summary>
        public void UpdateInstanceStates(byte theState, ushort theValue)
        {
            mState = theState;
            mValue = theValue;
            NotifyPropertyChanged("State");
            NotifyPropertyChanged("Value");
        }

        /// <summary>
        /// Links an ETS slot (null: none)
        /// </summary>
        public void SetLink(IEtsInput theItem)
        {
            mLinkedItem = theItem;
            NotifyPropertyChanged("LinkedItem");
        }

        /// <summary>
        /// Sets the ETS slot the device has linked to this instance
        /// </summary>
        internal void SetOrigin(IEtsInput theItem)
        {
            mOriginTarget = theItem;
        }

        /// <summary>
        /// Drops the link to the ETS slot; the origin stays, so the device is told to clear it
        /// </summary>
        public void Unlink()
        {
            SetLink(null);
        }
    }
}
