using System.Collections.ObjectModel;
using System.Collections.Specialized;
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
    public class Scene : CommonViewModel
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
        private bool mIsActive;
        private bool mIsDirty;
        private bool mLoading;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">Owner device</param>
        /// <param name="index">Index in the scene list</param>
        public Scene(DeviceWrapper device, int index)
        {
            Index = index;
            mKnxSceneNumber = index + 1;
            mItems.CollectionChanged += Items_CollectionChanged;
        }

        /// <summary>
        /// Index in the scene list
        /// </summary>
        public int Index { get; }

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
        /// Gets or sets if this is the scene being edited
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
        /// Gets or sets if the scene was changed since it was last read from or written to the device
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
            XmlElement element = doc.CreateElement(XML_NODE_SCENE);
            element.SetAttribute(ControllerItem.XML_ATTR_INDEX, Index.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("dirty", isDirty.ToString());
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
            mLoading = true;
            try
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
            }
            finally
            {
                mLoading = false;
            }
            IsDirty = bool.Parse(element.GetAttribute("dirty"));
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
            mItems.CollectionChanged -= Items_CollectionChanged;
            base.Dispose();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            MarkDirty();
        }

        /// <summary>
        /// A change of the content makes the scene dirty, except while it is loaded from XML
        /// </summary>
        private void MarkDirty()
        {
            if (!mLoading)
                IsDirty = true;
        }
    }
}
