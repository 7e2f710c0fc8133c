using System;
using System.Collections.Generic;
using System.Xml;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Input controller of a motion detector: presence slots first, then brightness slots
    /// </summary>
    public class MdInput : EtsInputController
    {
        /// <summary>
        /// Sensors of a motion detector (ETS parameter value)
        /// </summary>
        public enum MdType
        {
            NotAssigned,
            MotionOnly,
            BrightnessOnly,
            Both
        }

        /// <summary>
        /// Number of motion detectors
        /// </summary>
        public static readonly ushort MAX_MD_COUNT = 16;
        /// <summary>
        /// Number of input name entries (one name takes two)
        /// </summary>
        public static readonly ushort MAX_MD_NAMES = (ushort)(2 * MAX_MD_COUNT);
        /// <summary>
        /// Measured value of a detector that is not calibrated
        /// </summary>
        public const ushort NOT_CALIBRATED = 65535;

        private MdType mSensors;
        private int mNumPresence;
        private int mNumBrightness;
        private int mPresenceItems;
        private bool mCanCalibrate;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public MdInput(DeviceWrapper theParent, int theIndex) : base(theParent, theIndex)
        {
            ResetValues();
        }

        public override int Type { get { return ETS_INPUT_MD; } }

        /// <summary>
        /// Sensors configured in ETS
        /// </summary>
        public MdType SensorsAvailable { get { return mSensors; } }

        /// <summary>
        /// Number of presence slots (0 without a motion sensor)
        /// </summary>
        public int NumberOfPresence
        {
            get { return (mSensors == MdType.MotionOnly || mSensors == MdType.Both) ? mNumPresence : 0; }
        }

        /// <summary>
        /// Number of brightness slots (0 without a brightness sensor)
        /// </summary>
        public int NumberOfBrightness
        {
            get { return (mSensors == MdType.BrightnessOnly || mSensors == MdType.Both) ? mNumBrightness : 0; }
        }

        /// <summary>
        /// All slots
        /// </summary>
        public override int NumberOfInstances { get { return NumberOfPresence + NumberOfBrightness; } }

        /// <summary>
        /// Presence count in the low nibble, brightness count in the high nibble
        /// </summary>
        internal override byte CodedInstanceCount
        {
            get { return (byte)(((NumberOfBrightness & 0x0F) << 4) | (NumberOfPresence & 0x0F)); }
        }

        /// <summary>
        /// True when a brightness slot is linked to the device, so the light can be calibrated
        /// </summary>
        public bool CanCalibrate
        {
            get { return mCanCalibrate; }
            set
            {
                mCanCalibrate = value;
                NotifyPropertyChanged("CanCalibrate");
            }
        }

        /// <summary>
        /// Light value at the lower calibration point (percent)
        /// </summary>
        public byte MinLightValue { get; set; }
        /// <summary>
        /// Light value at the upper calibration point (percent)
        /// </summary>
        public byte MaxLightValue { get; set; }
        /// <summary>
        /// Measured sensor value at the lower calibration point
        /// </summary>
        public ushort MinMeasuredValue { get; set; }
        /// <summary>
        /// Measured sensor value at the upper calibration point (NOT_CALIBRATED: none)
        /// </summary>
        public ushort MaxMeasuredValue { get; set; }
        /// <summary>
        /// Brightness at the lower calibration point
        /// </summary>
        public ushort MinBrightnessValue { get; set; }
        /// <summary>
        /// Brightness at the upper calibration point
        /// </summary>
        public ushort MaxBrightnessValue { get; set; }

        /// <summary>
        /// Diagnostic state from the motion input table
        /// </summary>
        public byte DiagState { get; private set; }
        /// <summary>
        /// Diagnostic presence from the motion input table
        /// </summary>
        public byte DiagPresence { get; private set; }
        /// <summary>
        /// Diagnostic brightness from the motion input table
        /// </summary>
        public ushort DiagBrightness { get; private set; }

        /// <summary>
        /// Item reference: high nibble = number within its kind, low nibble 0 = presence, 1 = brightness
        /// </summary>
        internal override byte ItemReference(int theItemIndex)
        {
            if (theItemIndex < NumberOfPresence)
                return (byte)(theItemIndex << 4);
            return (byte)(((theItemIndex - NumberOfPresence) << 4) | 0x01);
        }

        public override void Init()
        {
            base.Init();
            ResetValues();
            NotifyPropertyChanged("NumberOfInstances");
        }

        /// <summary>
        /// Takes the record of the motion input table
        /// </summary>
        public void SetDiag(MotionInProp theData)
        {
            DiagState = theData.State;
            DiagPresence = theData.Presence;
            DiagBrightness = (ushort)(((theData.Brightness & 0xFF00) >> 8) | ((theData.Brightness & 0xFF) << 8));
            NotifyPropertyChanged("DiagState");
            NotifyPropertyChanged("DiagPresence");
            NotifyPropertyChanged("DiagBrightness");
        }

        public override void SyncInstance(IEtsInput theItem)
        {
            base.SyncInstance(theItem);
            if (theItem is EtsInstance instance && instance.Index >= NumberOfPresence &&
                theItem.CommissionFlag == ControllerItem.CommissioningFlag.Assigned)
                CanCalibrate = true;
        }

        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            return ToXml(theDevice, doc, false);
        }

        /// <summary>
        /// Writes the controller with its slots and calibration; the diagnostic export adds the
        /// sensors and the last motion input record.
        /// </summary>
        public XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc, bool diagnostic)
        {
            XmlElement element = base.ToXml(theDevice, doc);
            element.SetAttribute("minlight", MinLightValue.ToString());
            element.SetAttribute("maxlight", MaxLightValue.ToString());
            element.SetAttribute("minmeasured", MinMeasuredValue.ToString());
            element.SetAttribute("maxmeasured", MaxMeasuredValue.ToString());
            element.SetAttribute("minbrightness", MinBrightnessValue.ToString());
            element.SetAttribute("maxbrightness", MaxBrightnessValue.ToString());
            if (diagnostic)
            {
                element.SetAttribute("sensors", mSensors.ToString());
                element.SetAttribute("presence-count", NumberOfPresence.ToString());
                element.SetAttribute("brightness-count", NumberOfBrightness.ToString());
                element.SetAttribute("state", DiagState.ToString());
                element.SetAttribute("presence", DiagPresence.ToString());
                element.SetAttribute("brightness", DiagBrightness.ToString());
            }
            element.AppendChild(ItemsToXml(theDevice, doc));
            return element;
        }

        /// <summary>
        /// The slots are sized from the ETS parameters, then filled from the element.
        /// </summary>
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            InitProperties();
            base.InitWithXml(theDevice, theElement);
            MinLightValue = (byte)Utils.ReadIntAttribute(theElement, "minlight", MinLightValue);
            MaxLightValue = (byte)Utils.ReadIntAttribute(theElement, "maxlight", MaxLightValue);
            MinMeasuredValue = (ushort)Utils.ReadIntAttribute(theElement, "minmeasured", MinMeasuredValue);
            MaxMeasuredValue = (ushort)Utils.ReadIntAttribute(theElement, "maxmeasured", MaxMeasuredValue);
            MinBrightnessValue = (ushort)Utils.ReadIntAttribute(theElement, "minbrightness", MinBrightnessValue);
            MaxBrightnessValue = (ushort)Utils.ReadIntAttribute(theElement, "maxbrightness", MaxBrightnessValue);
            ItemsFromXml(theDevice, theElement);
        }

        protected override void ApplyParameter(string theName, object theValue)
        {
            if (theName.Equals(ETSParameters.NORM_PARAM_MD_SENSORS))
                mSensors = (MdType)Convert.ToInt32(theValue);
            else if (theName.Equals(ETSParameters.NORM_PARAM_MD_PRESENCE))
                mNumPresence = Convert.ToInt32(theValue);
            else if (theName.Equals(ETSParameters.NORM_PARAM_MD_BRIGHTNESS))
                mNumBrightness = Convert.ToInt32(theValue);
            else
            {
                base.ApplyParameter(theName, theValue);
                return;
            }
            AdjustItems();
        }

        /// <summary>
        /// Resizes the slot list to the presence and brightness counts. Each kind keeps its slots in
        /// order; dropped slots release their device link.
        /// </summary>
        private void AdjustItems()
        {
            int newPresence = NumberOfPresence;
            int newBrightness = NumberOfBrightness;
            if (newPresence == mPresenceItems && newBrightness == mItems.Count - mPresenceItems)
                return;

            List<IEtsInput> newItems = new List<IEtsInput>();
            KeepItems(newItems, 0, mPresenceItems, newPresence);
            KeepItems(newItems, mPresenceItems, mItems.Count - mPresenceItems, newBrightness);

            mItems.Clear();
            foreach (IEtsInput item in newItems)
                mItems.Add(item);
            mPresenceItems = newPresence;

            foreach (IEtsInput item in mItems)
                ((EtsInstance)item).NotifyPositionChanged();
            NotifyPropertyChanged("NumberOfInstances");
        }

        /// <summary>
        /// Appends the first slots of one kind (theOldCount slots from theStart) to the new list,
        /// new slots where there are too few; the slots left over release their device link.
        /// </summary>
        private void KeepItems(List<IEtsInput> theNewItems, int theStart, int theOldCount, int theNewCount)
        {
            for (int iCount = theNewCount; iCount < theOldCount; iCount++)
                (mItems[theStart + iCount] as EtsInstance)?.LinkedItem?.Unlink();
            for (int iCount = 0; iCount < theNewCount; iCount++)
                theNewItems.Add(iCount < theOldCount ? mItems[theStart + iCount]
                                                     : new EtsInstance(this, theNewItems.Count, DevInputInstance.InstanceEnumType.Normal));
        }

        private void ResetValues()
        {
            mSensors = MdType.NotAssigned;
            mNumPresence = 0;
            mNumBrightness = 0;
            mPresenceItems = 0;
            mCanCalibrate = false;
            MinLightValue = 0;
            MaxLightValue = 100;
            MinMeasuredValue = NOT_CALIBRATED;
            MaxMeasuredValue = NOT_CALIBRATED;
            MinBrightnessValue = 0;
            MaxBrightnessValue = 0;
            DiagState = 0;
            DiagPresence = 0;
            DiagBrightness = 0;
        }
    }
}
