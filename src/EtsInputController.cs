using Knx.Ets.Sdk.Project;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Base of the ETS input controllers (motion detectors, push buttons, generic inputs). A controller
    /// holds the ETS parameters of one input channel of the project and its list of input slots
    /// (<see cref="IEtsInput"/>), which are linked to the instances of the device inputs.
    /// </summary>
    public abstract class EtsInputController : CommonViewModel
    {
        /// <summary>
        /// Controller type motion detector (bits 0–2 of the packed controller byte)
        /// </summary>
        public const int ETS_INPUT_MD = 1;
        /// <summary>
        /// Controller type push button
        /// </summary>
        public const int ETS_INPUT_PB = 2;
        /// <summary>
        /// Controller type generic input
        /// </summary>
        public const int ETS_INPUT_GI = 3;
        /// <summary>
        /// Controller type feedback (no ETS objects yet)
        /// </summary>
        public const int ETS_INPUT_FB = 4;
        /// <summary>
        /// Upper bound (exclusive) of the instances of one input channel; the count is a nibble
        /// </summary>
        public const int MAX_ETS_INSTANCES = 16;
        /// <summary>
        /// Base path of the image resources
        /// </summary>
        public const string IMAGE_RESOURCE_PATH = "pack://application:,,,/Dalie64.DcaApp;component/Resources";
        /// <summary>
        /// Element name of a controller in the XML sections mds, pbs and gis
        /// </summary>
        public const string XML_NODE_CONTROLLER = "controller";
        /// <summary>
        /// Element name of the slot list of a controller
        /// </summary>
        public const string XML_NODE_INSTANCES = "Instances";

        private readonly DeviceWrapper mDevice;
        private readonly int mIndex;
        private string mName;
        private string mDescription;
        private int mNumberOfInstances;

        /// <summary>
        /// The input slots, in the order of the controller's item references
        /// </summary>
        protected ObservableCollection<IEtsInput> mItems;

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="theDevice">Parent-Device (may be null)</param>
        /// <param name="theIndex">Index in der Item-List</param>
        protected EtsInputController(DeviceWrapper theDevice, int theIndex)
        {
            mDevice = theDevice;
            mIndex = theIndex;
            mDescription = string.Empty;
            mItems = new AsyncObservableCollection<IEtsInput>();
            ETSParameter = new ParameterTable(EtsParameters_OnPropertyChanged);
        }

        /// <summary>
        /// The device this controller belongs to
        /// </summary>
        internal DeviceWrapper Device { get { return mDevice; } }

        /// <summary>
        /// The input slots of this controller
        /// </summary>
        public ObservableCollection<IEtsInput> InputItems { get { return mItems; } }

        /// <summary>
        /// The ETS parameters of this controller by their normalised names
        /// </summary>
        public ParameterTable ETSParameter { get; }

        /// <summary>
        /// Name of the input type
        /// </summary>
        public string Name
        {
            get { return mName; }
            set
            {
                mName = value;
                NotifyPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Description from ETS (for motion detectors also the input name on the device)
        /// </summary>
        public string Description
        {
            get { return mDescription; }
            set
            {
                if (value != mDescription)
                {
                    mDescription = value;
                    NotifyPropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// Index of the controller within its kind
        /// </summary>
        public int Index { get { return mIndex; } }

        /// <summary>
        /// Number of instances of the input channel
        /// </summary>
        public virtual int NumberOfInstances
        {
            get { return mNumberOfInstances; }
            set
            {
                if (value != mNumberOfInstances)
                {
                    mNumberOfInstances = value;
                    NotifyPropertyChanged("NumberOfInstances");
                }
            }
        }

        /// <summary>
        /// Controller type (ETS_INPUT_*)
        /// </summary>
        public abstract int Type { get; }

        /// <summary>
        /// The instance count as written to the device: for push buttons the low nibble holds the
        /// buttons and the high nibble the instances, otherwise it is the instance count.
        /// </summary>
        internal virtual byte CodedInstanceCount
        {
            get
            {
                if (this is BtnInput pb)
                    return (byte)(((NumberOfInstances & 0x0F) << 4) | (pb.NumberOfButtons & 0x0F));
                return (byte)NumberOfInstances;
            }
        }

        /// <summary>
        /// The item reference of a slot as the device stores it (byte 5 of an instance record); the
        /// inverse of DeviceWrapper.EtsInputInstanceOf. Push buttons: high nibble = instance, low
        /// nibble = row; generic inputs: the slot index.
        /// </summary>
        internal virtual byte ItemReference(int theItemIndex)
        {
            if (Type == ETS_INPUT_PB)
                return (byte)((EtsInstanceNumber(theItemIndex) << 4) | (theItemIndex / Math.Max(1, NumberOfInstances)));
            return (byte)theItemIndex;
        }

        /// <summary>
        /// Stores an ETS parameter; an active parameter that is new (or the same object) is applied.
        /// </summary>
        /// <returns>the entry stored under that name</returns>
        public virtual ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter,
                                                         DeviceWrapper theDevice = null)
        {
            ParameterInstanceRef localParam = null;
            if (theParameter != null)
            {
                localParam = ETSParameter.Add(theName, theParameter);
                if (theParameter.IsActive && !string.IsNullOrEmpty(theName) && localParam == theParameter &&
                    theParameter.Value != null)
                    ApplyParameter(theName, theParameter.Value);
            }
            return localParam;
        }

        /// <summary>
        /// Instance number of a slot
        /// </summary>
        public virtual int EtsInstanceNumber(int theItemsNum)
        {
            return theItemsNum;
        }

        /// <summary>
        /// Applies all active stored ETS parameters
        /// </summary>
        public virtual void InitProperties()
        {
            foreach (string name in ETSParameter.Names)
            {
                ParameterInstanceRef localParam = ETSParameter[name];
                if (localParam.IsActive && localParam.Value != null)
                    ApplyParameter(name, localParam.Value);
            }
        }

        /// <summary>
        /// Initialisiert den Input-Controller: no slots, no description
        /// </summary>
        public virtual void Init()
        {
            mItems.Clear();
            Description = string.Empty;
        }

        /// <summary>
        /// Writes the controller element (index and description); derived controllers add their slots.
        /// </summary>
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement element = doc.CreateElement(XML_NODE_CONTROLLER);
            element.SetAttribute(ControllerItem.XML_ATTR_INDEX, mIndex.ToString());
            element.SetAttribute("description", mDescription ?? string.Empty);
            return element;
        }

        /// <summary>
        /// Reads what <see cref="ToXml(DeviceWrapper, XmlDocument)"/> of this class wrote
        /// </summary>
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            if (theElement.HasAttribute("description"))
                Description = theElement.GetAttribute("description");
        }

        public override void Dispose()
        {
            ETSParameter.Clear();
            mItems.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Takes the instance count reported by the device; only push buttons use it.
        /// </summary>
        public virtual void SetCodedInstanceCount(byte theCode)
        {
        }

        /// <summary>
        /// Drops the device links of all slots. With doNew the slots also lose their origin and
        /// commissioning state, as for a new read from the device or a new file.
        /// </summary>
        public void UnlinkInstances(bool doNew)
        {
            foreach (IEtsInput item in mItems)
                ((EtsInstance)item).ResetLink(doNew);
        }

        /// <summary>
        /// Called after the device has reported the slot at one of its instances: an assigned slot
        /// takes its current link as its origin.
        /// </summary>
        public virtual void SyncInstance(IEtsInput theItem)
        {
            if (theItem is EtsInstance instance && theItem.CommissionFlag == ControllerItem.CommissioningFlag.Assigned)
                instance.SetOrigin(theItem.RefIndex);
            NotifyPropertyChanged("InputItems");
        }

        /// <summary>
        /// Eigenschaft eines Parameters wurde in der ETS geändert -> Member aktualisieren
        /// </summary>
        protected virtual bool EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e)
        {
            ParameterInstanceRef localParam = e.Parameter;
            if (localParam.Value != null)
                ApplyParameter(Utils.ExtractParamName(localParam), localParam.Value);
            return true;
        }

        /// <summary>
        /// Applies one ETS parameter value; the base knows the description only.
        /// </summary>
        protected virtual void ApplyParameter(string theName, object theValue)
        {
            if (theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION))
                Description = theValue as string;
        }

        /// <summary>
        /// The slots as an Instances element
        /// </summary>
        protected XmlElement ItemsToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement instances = doc.CreateElement(XML_NODE_INSTANCES);
            foreach (IEtsInput item in mItems)
                instances.AppendChild(item.ToXml(theDevice, doc));
            return instances;
        }

        /// <summary>
        /// Reads the Instances element into the existing slots, in order
        /// </summary>
        protected void ItemsFromXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            XmlElement instances = theElement[XML_NODE_INSTANCES];
            if (instances == null)
                return;
            int iCount = 0;
            foreach (XmlNode node in instances.SelectNodes("EtsInstance"))
            {
                if (iCount >= mItems.Count)
                    break;
                mItems[iCount++].InitWithXml(theDevice, (XmlElement)node);
            }
        }

        /// <summary>
        /// Table of the ETS parameters of a controller. The indexer gives null for an unknown name;
        /// Add keeps the first parameter stored under a name and returns the stored one. Every stored
        /// parameter reports its value changes to the controller.
        /// </summary>
        public class ParameterTable
        {
            private readonly Dictionary<string, ParameterInstanceRef> mEntries = new Dictionary<string, ParameterInstanceRef>();
            private readonly ValueChangedEventHandler mHandler;

            public ParameterTable(ValueChangedEventHandler theHandler)
            {
                mHandler = theHandler;
            }

            /// <summary>
            /// The parameter stored under the name, or null
            /// </summary>
            public ParameterInstanceRef this[string theName]
            {
                get
                {
                    if (theName != null && mEntries.TryGetValue(theName, out ParameterInstanceRef localParam))
                        return localParam;
                    return null;
                }
            }

            /// <summary>
            /// The stored names
            /// </summary>
            public ICollection<string> Names { get { return mEntries.Keys; } }

            /// <summary>
            /// Stores the parameter under the name unless one is stored already
            /// </summary>
            /// <returns>the parameter stored under the name, or null without a name</returns>
            public ParameterInstanceRef Add(string theName, ParameterInstanceRef theParameter)
            {
                if (theName == null)
                    return null;
                if (mEntries.TryGetValue(theName, out ParameterInstanceRef stored))
                    return stored;
                mEntries.Add(theName, theParameter);
                theParameter.ValueChanged += mHandler;
                return theParameter;
            }

            /// <summary>
            /// Removes all parameters and their change subscriptions
            /// </summary>
            public void Clear()
            {
                foreach (ParameterInstanceRef localParam in mEntries.Values)
                    localParam.ValueChanged -= mHandler;
                mEntries.Clear();
            }
        }
    }
}
