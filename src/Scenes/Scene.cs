using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using Dalie64.DcaApp.Templates;
using Localization;

namespace Dalie64.DcaApp.Scenes
{
    /// <summary>
    /// A light scene of the device: its KNX scene number, colour fade time, name and entries.
    /// Scene 0 is the boot-up scene.
    /// </summary>
    public class Scene : EditableItem
    {
        /// <summary>
        /// XML element name of a scene
        /// </summary>
        public const string XML_NODE_SCENE = "scene";
        /// <summary>
        /// XML element name of a scene entry
        /// </summary>
        public const string XML_NODE_ITEM = "item";

        private readonly ObservableCollection<SceneItem> mItems = new ObservableCollection<SceneItem>();
        private int mKnxSceneNumber;
        private ColourFadeIn mColorFadeTime;
        private string mDescription;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">Owner device</param>
        /// <param name="index">Index in the scene list</param>
        public Scene(DeviceWrapper device, int index) : base(index)
        {
            mKnxSceneNumber = index + 1;
            mItems.CollectionChanged += Content_CollectionChanged;
        }

        /// <summary>
        /// Name shown to the user: the description, or "Scene n"
        /// </summary>
        public string Name
        {
            get
            {
                if (!string.IsNullOrEmpty(mDescription))
                    return mDescription;
                return string.Format(XmlLangDictionary.Get("FMT_SCENE_NAME", "Scene {0}"), Index + 1);
            }
        }

        /// <summary>
        /// The scene name stored on the device
        /// </summary>
        public string Description
        {
            get { return mDescription; }
            set
            {
                if (value != mDescription)
                {
                    mDescription = value;
                    NotifyPropertyChanged(nameof(Description));
                    NotifyPropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// KNX scene number 1..64 that calls this scene
        /// </summary>
        public int KnxSceneNumber
        {
            get { return mKnxSceneNumber; }
            set
            {
                if (value != mKnxSceneNumber)
                {
                    mKnxSceneNumber = value;
                    NotifyPropertyChanged(nameof(KnxSceneNumber));
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Colour fade time of the scene
        /// </summary>
        public ColourFadeIn ColorFadeTime
        {
            get { return mColorFadeTime; }
            set
            {
                if (value != mColorFadeTime)
                {
                    mColorFadeTime = value;
                    NotifyPropertyChanged(nameof(ColorFadeTime));
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// The entries of the scene
        /// </summary>
        public ObservableCollection<SceneItem> Items
        {
            get { return mItems; }
        }

        /// <summary>
        /// The Scene_DimmTime entry: one byte, the colour fade time
        /// </summary>
        public byte[] ToPropertyBytes()
        {
            return new byte[] { (byte)mColorFadeTime };
        }

        /// <summary>
        /// Writes the scene: index, dirty flag, KNX number, fade time, name and entries
        /// </summary>
        public XmlNode ToExtendedXml(DeviceWrapper device, XmlDocument doc, bool isDirty)
        {
            XmlElement element = CreateXmlElement(doc, XML_NODE_SCENE, isDirty);
            element.SetAttribute("knx", mKnxSceneNumber.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("fade", ((byte)mColorFadeTime).ToString(CultureInfo.InvariantCulture));
            if (mDescription != null)
                element.SetAttribute("descr", mDescription);
            foreach (SceneItem item in mItems)
                element.AppendChild(item.ToXml(doc, XML_NODE_ITEM));
            return element;
        }

        /// <summary>
        /// Reads what ToExtendedXml wrote; entries whose group or ECG is not found are dropped
        /// </summary>
        public void InitWithXml(DeviceWrapper device, XmlElement element)
        {
            LoadXml(element, () =>
            {
                KnxSceneNumber = int.Parse(element.GetAttribute("knx"), CultureInfo.InvariantCulture);
                ColorFadeTime = (ColourFadeIn)byte.Parse(element.GetAttribute("fade"), CultureInfo.InvariantCulture);
                Description = element.HasAttribute("descr") ? element.GetAttribute("descr") : null;
                mItems.Clear();
                foreach (XmlElement node in element.SelectNodes(XML_NODE_ITEM))
                {
                    SceneItem item = new SceneItem();
                    if (item.InitWithXml(device, node))
                        mItems.Add(item);
                }
            });
        }

        /// <summary>
        /// Reads a scene of the old format:
        /// &lt;Scene index="n" Name="text" KnxScene="1..64" FadeTime="n"&gt; with &lt;Item .../&gt;
        /// children as read by SceneItem.InitWithOldXml. The old format has no dirty flag; the scene
        /// counts as changed afterwards.
        /// </summary>
        public void InitWithOldXml(DeviceWrapper device, XmlElement element)
        {
            KnxSceneNumber = int.Parse(element.GetAttribute("KnxScene"), CultureInfo.InvariantCulture);
            ColorFadeTime = (ColourFadeIn)byte.Parse(element.GetAttribute("FadeTime"), CultureInfo.InvariantCulture);
            Description = element.HasAttribute("Name") ? element.GetAttribute("Name") : null;
            mItems.Clear();
            foreach (XmlElement node in element.SelectNodes("Item"))
            {
                SceneItem item = new SceneItem();
                if (item.InitWithOldXml(device, node))
                    mItems.Add(item);
            }
            IsDirty = true;
        }

        public override void Dispose()
        {
            mItems.CollectionChanged -= Content_CollectionChanged;
            base.Dispose();
        }
    }
}
