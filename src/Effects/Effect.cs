using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using Localization;

namespace Dalie64.DcaApp.Effects
{
    /// <summary>
    /// A light effect of the device: its mode and its steps. Effect 0 is the boot-up effect.
    /// </summary>
    public class Effect : EditableItem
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

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">Owner device</param>
        /// <param name="index">Index in the effect list</param>
        public Effect(DeviceWrapper device, int index) : base(index)
        {
            mSteps.CollectionChanged += Content_CollectionChanged;
        }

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
        /// Writes the effect: index, dirty flag, mode and steps
        /// </summary>
        public XmlNode ToExtendedXml(DeviceWrapper device, XmlDocument doc, bool isDirty)
        {
            XmlElement element = CreateXmlElement(doc, XML_NODE_EFFECT, isDirty);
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
            LoadXml(element, () =>
            {
                Mode = byte.Parse(element.GetAttribute("mode"), CultureInfo.InvariantCulture);
                mSteps.Clear();
                foreach (XmlElement node in element.SelectNodes(XML_NODE_STEP))
                {
                    EffectStep step = new EffectStep();
                    if (step.InitWithXml(device, node))
                        mSteps.Add(step);
                }
            });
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
            mSteps.CollectionChanged -= Content_CollectionChanged;
            base.Dispose();
        }
    }
}
