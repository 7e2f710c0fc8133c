using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;
using Localization;

namespace Dalie64.DcaApp.Effects
{
    /// <summary>
    /// A light effect of the device: its mode and its steps. Effect 0 is the boot-up effect.
    /// </summary>
    public class Effect : CommonViewModel
    {
        /// <summary>
        /// XML element name of an effect
        /// </summary>
        public const string XML_NODE_EFFECT = "effect";
        /// <summary>
        /// XML element name of an effect step
        /// </summary>
        public const string XML_NODE_STEP = "step";

        private readonly ObservableCollection<EffectStep> mSteps = new ObservableCollection<EffectStep>();
        private byte mMode;
        private bool mIsActive;
        private bool mIsDirty;
        private bool mLoading;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">Owner device</param>
        /// <param name="index">Index in the effect list</param>
        public Effect(DeviceWrapper device, int index)
        {
            Index = index;
            mSteps.CollectionChanged += Steps_CollectionChanged;
        }

        /// <summary>
        /// Index in the effect list
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// Name shown to the user
        /// </summary>
        public string Name
        {
            get { return string.Format(XmlLangDictionary.Get("FMT_EFFECT_NAME", "Effect {0}"), Index + 1); }
        }

        /// <summary>
        /// The effect mode, one byte of the EFX_Mode table
        /// </summary>
        public byte Mode
        {
            get { return mMode; }
            set
            {
                if (value != mMode)
                {
                    mMode = value;
                    NotifyPropertyChanged(nameof(Mode));
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// The steps of the effect
        /// </summary>
        public ObservableCollection<EffectStep> Steps
        {
            get { return mSteps; }
        }

        /// <summary>
        /// Gets or sets if this is the effect being edited
        /// </summary>
        public bool IsActive
        {
            get { return mIsActive; }
            set
            {
                if (value != mIsActive)
                {
                    mIsActive = value;
                    NotifyPropertyChanged(nameof(IsActive));
                }
            }
        }

        /// <summary>
        /// Gets or sets if the effect was changed since it was last read from or written to the device
        /// </summary>
        public bool IsDirty
        {
            get { return mIsDirty; }
            set
            {
                if (value != mIsDirty)
                {
                    mIsDirty = value;
                    NotifyPropertyChanged(nameof(IsDirty));
                }
            }
        }

        /// <summary>
        /// Writes the effect: index, dirty flag, mode and steps
        /// </summary>
        public XmlNode ToExtendedXml(DeviceWrapper device, XmlDocument doc, bool isDirty)
        {
            XmlElement element = doc.CreateElement(XML_NODE_EFFECT);
            element.SetAttribute(ControllerItem.XML_ATTR_INDEX, Index.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("dirty", isDirty.ToString());
            element.SetAttribute("mode", mMode.ToString(CultureInfo.InvariantCulture));
            foreach (EffectStep step in mSteps)
                element.AppendChild(step.ToXml(doc, XML_NODE_STEP));
            return element;
        }

        /// <summary>
        /// Reads what ToExtendedXml wrote; steps whose group or ECG is not found are dropped
        /// </summary>
        public void InitWithXml(DeviceWrapper device, XmlElement element)
        {
            mLoading = true;
            try
            {
                Mode = byte.Parse(element.GetAttribute("mode"), CultureInfo.InvariantCulture);
                mSteps.Clear();
                foreach (XmlElement node in element.SelectNodes(XML_NODE_STEP))
                {
                    EffectStep step = new EffectStep();
                    if (step.InitWithXml(device, node))
                        mSteps.Add(step);
                }
            }
            finally
            {
                mLoading = false;
            }
            IsDirty = bool.Parse(element.GetAttribute("dirty"));
        }

        /// <summary>
        /// Reads an effect of the old format: &lt;Effect index="n" Mode="n"&gt; with &lt;Step .../&gt;
        /// children as read by EffectStep.InitWithOldXml. The old format has no dirty flag; the
        /// effect counts as changed afterwards.
        /// </summary>
        public void InitWithOldXml(DeviceWrapper device, XmlElement element)
        {
            Mode = byte.Parse(element.GetAttribute("Mode"), CultureInfo.InvariantCulture);
            mSteps.Clear();
            foreach (XmlElement node in element.SelectNodes("Step"))
            {
                EffectStep step = new EffectStep();
                if (step.InitWithOldXml(device, node))
                    mSteps.Add(step);
            }
            IsDirty = true;
        }

        public override void Dispose()
        {
            mSteps.CollectionChanged -= Steps_CollectionChanged;
            base.Dispose();
        }

        private void Steps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            MarkDirty();
        }

        /// <summary>
        /// A change of the content makes the effect dirty, except while it is loaded from XML
        /// </summary>
        private void MarkDirty()
        {
            if (!mLoading)
                IsDirty = true;
        }
    }
}
