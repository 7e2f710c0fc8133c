using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Common base of the scenes, effects and templates of a device: an entry of a fixed device list
    /// that is edited one at a time and counts as dirty until it is written to the device
    /// </summary>
    public abstract class EditableItem : CommonViewModel
    {
        /// <summary>
        /// Attribute holding the dirty flag in the XML element of the item
        /// </summary>
        private const string XML_ATTR_DIRTY = "dirty";

        private bool mIsActive;
        private bool mIsDirty;
        // set while content is taken over that is no change of the item (XML, ETS parameter)
        private bool mLoading;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="index">Index in the device list</param>
        protected EditableItem(int index)
        {
            Index = index;
        }

        /// <summary>
        /// Index in the device list
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// Gets or sets if this is the item being edited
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
        /// Gets or sets if the item was changed since it was last read from or written to the device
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
        /// Creates the XML element of the item with its index and the given dirty flag
        /// </summary>
        protected XmlElement CreateXmlElement(XmlDocument doc, string name, bool isDirty)
        {
            XmlElement element = doc.CreateElement(name);
            element.SetAttribute(ControllerItem.XML_ATTR_INDEX, Index.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute(XML_ATTR_DIRTY, isDirty.ToString());
            return element;
        }

        /// <summary>
        /// Reads the content of an element made by CreateXmlElement with readContent, which marks
        /// nothing dirty; afterwards the stored dirty flag applies
        /// </summary>
        protected void LoadXml(XmlElement element, Action readContent)
        {
            Load(readContent);
            IsDirty = bool.Parse(element.GetAttribute(XML_ATTR_DIRTY));
        }

        /// <summary>
        /// Takes over content that is no change of the item: load marks nothing dirty
        /// </summary>
        protected void Load(Action load)
        {
            mLoading = true;
            try
            {
                load();
            }
            finally
            {
                mLoading = false;
            }
        }

        /// <summary>
        /// A change of the content makes the item dirty, except while content is taken over
        /// </summary>
        protected void MarkDirty()
        {
            if (!mLoading)
                IsDirty = true;
        }

        /// <summary>
        /// A change of a content collection makes the item dirty
        /// </summary>
        protected void Content_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            MarkDirty();
        }
    }
}
