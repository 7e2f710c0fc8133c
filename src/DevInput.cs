using System;
using System.Xml;

namespace Dalie64.DcaApp
{
    using PropertyType = DeviceConnection.PropertyType;

    /// <summary>
    /// An input device found on the bus. Its instances occupy the device instance slots
    /// StartIndex … StartIndex + NumberOfInstances - 1.
    /// </summary>
    public class DevInput : CommonViewModel
    {
        /// <summary>
        /// Number of inputs (input table entries)
        /// </summary>
        public static readonly ushort MAX_INPUT_COUNT = 32;
        /// <summary>
        /// Instance count and start index of an unused input table entry
        /// </summary>
        public const byte INPUT_UNASSIGNED = 0xFF;
        /// <summary>
        /// Long address of an input that is not on the bus
        /// </summary>
        public const int LONGADR_UNASSIGNED = 0x00FFFFFF;

        private readonly DeviceWrapper mDevice;
        private readonly int mIndex;
        private int mStartIndex;
        private int mNumberOfInstances;
        private int mLongAddress;
        private ulong mGTIN;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public DevInput(DeviceWrapper theDevice, int theIndex)
        {
            mDevice = theDevice;
            mIndex = theIndex;
            Init();
        }

        /// <summary>
        /// Index of the input (input table entry, byte 0 of its instance records)
        /// </summary>
        public int Index { get { return mIndex; } }

        /// <summary>
        /// First device instance slot (0-based)
        /// </summary>
        public int StartIndex { get { return mStartIndex; } }

        /// <summary>
        /// Number of instances
        /// </summary>
        public int NumberOfInstances { get { return mNumberOfInstances; } }

        public bool HasInstances { get { return mNumberOfInstances > 0; } }

        /// <summary>
        /// 24-bit long address; LONGADR_UNASSIGNED for none
        /// </summary>
        public int LongAddress { get { return mLongAddress; } }

        public ulong GTIN
        {
            get { return mGTIN; }
            set
            {
                mGTIN = value;
                NotifyPropertyChanged("GTIN");
            }
        }

        /// <summary>
        /// Unused input: no instances, no address
        /// </summary>
        public void Init()
        {
            mNumberOfInstances = 0;
            mStartIndex = INPUT_UNASSIGNED;
            mLongAddress = LONGADR_UNASSIGNED;
            GTIN = 0;
            NotifyPropertyChanged("NumberOfInstances");
        }

        /// <summary>
        /// Takes an input table entry read from the device
        /// </summary>
        public void AssignProperty(DevInputProp theProperty)
        {
            mStartIndex = theProperty.StartIdx;
            mNumberOfInstances = Math.Min((int)theProperty.InstanceCount, DevInputInstance.MAX_INSTANCE_COUNT - mStartIndex);
            mLongAddress = theProperty.LongAdr;
            NotifyPropertyChanged("NumberOfInstances");
            NotifyPropertyChanged("LongAddress");
        }

        /// <summary>
        /// The input table entry (DevInputProp layout)
        /// </summary>
        public byte[] ToPropertyBytes()
        {
            return Utils.ToByteArray(new DevInputProp
            {
                InstanceCount = HasInstances ? (byte)mNumberOfInstances : INPUT_UNASSIGNED,
                StartIdx = (byte)mStartIndex,
                LongAdr = mLongAddress
            });
        }

        /// <summary>
        /// The instance records of this input: [0] input index, [1] instance number, [2] instance type,
        /// [3] event filter, [4] packed controller byte, [5] item reference, [6] coded instance count;
        /// [4..6] are 0xFF for an instance without a linked ETS slot.
        /// </summary>
        public byte[] InstancePropertiesToByteArray()
        {
            int len = DeviceConnection.ByteCount(PropertyType.PropertyTypeInstanceTable);
            byte[] bytes = new byte[mNumberOfInstances * len];
            for (int j = 0; j < mNumberOfInstances; j++)
            {
                DevInputInstance instance = mDevice.DevInstance(mStartIndex + j);
                int k = j * len;
                bytes[k] = (byte)mIndex;
                bytes[k + 1] = (byte)instance.InstanceNumber;
                bytes[k + 2] = instance.InstanceType;
                bytes[k + 3] = instance.EventFilter;
                IEtsInput item = mDevice.LinkedInstanceOf(instance);
                bytes[k + 4] = item != null ? item.EtsIndex : (byte)0xFF;
                bytes[k + 5] = item != null ? item.Detail : (byte)0xFF;
                bytes[k + 6] = item != null ? item.CodedEtsInstanceCount : (byte)0xFF;
            }
            return bytes;
        }

        /// <summary>
        /// Writes the input with its instances (record bytes 1–3 and live state)
        /// </summary>
        public XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("input");
            element.SetAttribute(ControllerItem.XML_ATTR_INDEX, mIndex.ToString());
            element.SetAttribute("start", mStartIndex.ToString());
            element.SetAttribute("count", mNumberOfInstances.ToString());
            element.SetAttribute("longadr", mLongAddress.ToString());
            element.SetAttribute("gtin", mGTIN.ToString());
            for (int j = 0; j < mNumberOfInstances; j++)
            {
                DevInputInstance instance = theDevice.DevInstance(mStartIndex + j);
                XmlElement child = doc.CreateElement("instance");
                child.SetAttribute("number", instance.InstanceNumber.ToString());
                child.SetAttribute("type", instance.InstanceType.ToString());
                child.SetAttribute("filter", instance.EventFilter.ToString());
                child.SetAttribute("state", instance.State.ToString());
                child.SetAttribute("value", instance.Value.ToString());
                element.AppendChild(child);
            }
            return element;
        }

        /// <summary>
        /// Reads what ToXml wrote; the instance slots get their record bytes, their links are kept.
        /// </summary>
        public void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            mStartIndex = Utils.ReadIntAttribute(theElement, "start", INPUT_UNASSIGNED);
            mNumberOfInstances = Utils.ReadIntAttribute(theElement, "count", 0);
            mLongAddress = Utils.ReadIntAttribute(theElement, "longadr", LONGADR_UNASSIGNED);
            GTIN = ulong.TryParse(theElement.GetAttribute("gtin"), out ulong gtin) ? gtin : 0;

            int j = 0;
            foreach (XmlNode node in theElement.SelectNodes("instance"))
            {
                if (j >= mNumberOfInstances)
                    break;
                XmlElement child = (XmlElement)node;
                DevInputInstance instance = theDevice.DevInstance(mStartIndex + j);
                instance.SetProperties((byte)mIndex,
                                       (byte)Utils.ReadIntAttribute(child, "number", 0xFF),
                                       (byte)Utils.ReadIntAttribute(child, "type", 0xFF),
                                       (byte)Utils.ReadIntAttribute(child, "filter", 0xFF));
                instance.UpdateInstanceStates((byte)Utils.ReadIntAttribute(child, "state", 0),
                                              (ushort)Utils.ReadIntAttribute(child, "value", 0));
                j++;
            }
            NotifyPropertyChanged("NumberOfInstances");
        }
    }
}
