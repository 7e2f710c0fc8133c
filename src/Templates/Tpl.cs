using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp.Templates
{
    /// <summary>
    /// A live template: timed commands that the device carries out on its member groups and ECGs.
    /// Template 0 is the boot-up template.
    /// </summary>
    public class Tpl : EditableItem
    {
        /// <summary>
        /// XML element name of a template
        /// </summary>
        public const string XML_NODE_TEMPLATE = "template";

        private readonly DeviceWrapper mDevice;
        private readonly ObservableCollection<TplCmd> mCommands = new ObservableCollection<TplCmd>();
        private readonly ObservableCollection<ControllerItem> mMembers = new ObservableCollection<ControllerItem>();
        private ParameterInstanceRef mEtsParamMode;
        private TplMode mMode = TplMode.Enabled;
        private bool mIsOverwritable;
        // Number of commands already counted in the device's TplCmdCount
        private int mCountedCommands;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">Owner device</param>
        /// <param name="index">Index in the template list</param>
        public Tpl(DeviceWrapper device, int index) : base(index)
        {
            mDevice = device;
            mCommands.CollectionChanged += Commands_CollectionChanged;
            mMembers.CollectionChanged += Content_CollectionChanged;
        }

        /// <summary>
        /// The ETS parameter holding the template mode. The mode follows its value: it is taken
        /// over when the parameter is set (this is no change of the template) and whenever its
        /// value changes.
        /// </summary>
        public ParameterInstanceRef EtsParamMode
        {
            get { return mEtsParamMode; }
            set
            {
                if (mEtsParamMode != null)
                    mEtsParamMode.ValueChanged -= EtsParamMode_ValueChanged;
                mEtsParamMode = value;
                if (mEtsParamMode != null)
                {
                    mEtsParamMode.ValueChanged += EtsParamMode_ValueChanged;
                    Load(() => Mode = ToMode(mEtsParamMode.Value));
                }
            }
        }

        /// <summary>
        /// The timed commands
        /// </summary>
        public ObservableCollection<TplCmd> Commands
        {
            get { return mCommands; }
        }

        /// <summary>
        /// The groups and ECGs the commands act on
        /// </summary>
        public ObservableCollection<ControllerItem> Members
        {
            get { return mMembers; }
        }

        /// <summary>
        /// Run mode of the template
        /// </summary>
        public TplMode Mode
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
        /// Gets or sets if commands from the bus may overwrite the template's output
        /// </summary>
        public bool IsOverwritable
        {
            get { return mIsOverwritable; }
            set
            {
                if (value != mIsOverwritable)
                {
                    mIsOverwritable = value;
                    NotifyPropertyChanged(nameof(IsOverwritable));
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Takes the members from this template's slot of the ColourC_Assign table (see GetMemberBytes)
        /// </summary>
        public void SetMembers(byte[] assignTable, int templateIndex)
        {
            int size = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Assign);
            int offset = templateIndex * size;
            mMembers.Clear();
            for (int bit = 0; bit < size * 8; bit++)
            {
                if ((assignTable[offset + (bit >> 3)] & (1 << (bit & 7))) != 0)
                {
                    if (bit < Group.MAX_GROUP_COUNT)
                        mMembers.Add(mDevice.Groups[bit]);
                    else
                        mMembers.Add(mDevice.ECGs[bit - Group.MAX_GROUP_COUNT]);
                }
            }
        }

        /// <summary>
        /// The ColourC_Assign entry: a bit mask of the members, bit k in byte k/8 at bit k%8.
        /// Bits 0..15 are the groups, bits 16..79 the ECGs.
        /// </summary>
        public byte[] GetMemberBytes()
        {
            byte[] bytes = new byte[DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Assign)];
            foreach (ControllerItem item in mMembers)
            {
                int bit = item is Group ? item.Index : Group.MAX_GROUP_COUNT + item.Index;
                bytes[bit >> 3] |= (byte)(1 << (bit & 7));
            }
            return bytes;
        }

        /// <summary>
        /// Writes the template: index, dirty flag, mode, overwritable flag, member mask and commands
        /// </summary>
        public XmlNode ToExtendedXml(DeviceWrapper device, XmlDocument doc, bool isDirty)
        {
            XmlElement element = CreateXmlElement(doc, XML_NODE_TEMPLATE, isDirty);
            element.SetAttribute("mode", ((byte)mMode).ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("overwritable", mIsOverwritable.ToString());
            element.SetAttribute("members", Convert.ToHexString(GetMemberBytes()));
            foreach (TplCmd cmd in mCommands)
                element.AppendChild(cmd.ToXml(doc));
            return element;
        }

        /// <summary>
        /// Reads what ToExtendedXml wrote. The mode is taken only where no ETS parameter plans it.
        /// </summary>
        public void InitWithXml(DeviceWrapper device, XmlElement element)
        {
            LoadXml(element, () =>
            {
                if (mEtsParamMode == null)
                    Mode = (TplMode)byte.Parse(element.GetAttribute("mode"), CultureInfo.InvariantCulture);
                IsOverwritable = bool.Parse(element.GetAttribute("overwritable"));
                SetMembers(Convert.FromHexString(element.GetAttribute("members")), 0);
                mCommands.Clear();
                foreach (XmlElement node in element.SelectNodes(TplCmd.XML_NODE_COMMAND))
                    mCommands.Add(TplCmd.FromXml(this, node));
            });
        }

        public override void Dispose()
        {
            if (mEtsParamMode != null)
                mEtsParamMode.ValueChanged -= EtsParamMode_ValueChanged;
            mCommands.CollectionChanged -= Commands_CollectionChanged;
            mMembers.CollectionChanged -= Content_CollectionChanged;
            // the commands of a disposed template no longer count
            mDevice.UpdateTplCmdCount(-mCountedCommands);
            mCountedCommands = 0;
            base.Dispose();
        }

        private bool EtsParamMode_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            Mode = ToMode(e.Parameter.Value);
            return true;
        }

        /// <summary>
        /// The template mode of an ETS parameter value (a number)
        /// </summary>
        private static TplMode ToMode(object value)
        {
            return (TplMode)(Convert.ToInt32(value) & 0x03);
        }

        private void Commands_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // the device keeps the total of all templates' commands
            mDevice.UpdateTplCmdCount(mCommands.Count - mCountedCommands);
            mCountedCommands = mCommands.Count;
            MarkDirty();
        }
    }
}
