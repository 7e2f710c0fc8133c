using System;
using System.Globalization;
using System.Xml;
using WpfColorPicker.Base;

namespace Dalie64.DcaApp.Scenes
{
    /// <summary>
    /// One entry of a scene: what the scene sets on one group or ECG
    /// </summary>
    public class SceneItem
    {
        /// <summary>
        /// Item kind written to XML for a group
        /// </summary>
        public const string XML_KIND_GROUP = "group";
        /// <summary>
        /// Item kind written to XML for an ECG
        /// </summary>
        public const string XML_KIND_ECG = "ecg";

        private readonly ColorValue mColorValue = new ColorValue();

        /// <summary>
        /// The group or ECG of this entry (owned by the device)
        /// </summary>
        public ControllerItem Item { get; set; }

        /// <summary>
        /// Index of the group or ECG
        /// </summary>
        public int ItemIndex
        {
            get { return Item.Index; }
        }

        /// <summary>
        /// Item number on the device: the group index, or MAX_GROUP_COUNT + ECG index
        /// </summary>
        private int ItemNumber
        {
            get { return Item is Group ? ItemIndex : Group.MAX_GROUP_COUNT + ItemIndex; }
        }

        /// <summary>
        /// What the entry sets
        /// </summary>
        public SettingFlags SettingFlag { get; set; }

        /// <summary>
        /// Level 0..255
        /// </summary>
        public byte Value { get; set; }

        /// <summary>
        /// The colour kind the entry carries: the item's colour kind when the colour is set and the
        /// item has one, otherwise NoColor
        /// </summary>
        public ColorValueType ActiveColorType
        {
            get
            {
                if (Item != null && (SettingFlag & SettingFlags.Color) != 0 && Utils.IsColorType(Item.DefaultColorType))
                    return Item.DefaultColorType;
                return ColorValueType.NoColor;
            }
        }

        /// <summary>
        /// The colour (never null)
        /// </summary>
        public ColorValue ColorValue
        {
            get { return mColorValue; }
        }

        /// <summary>
        /// The Scene_ItemValue record: [0] scene index, [1] item number, [2] value, [3..6] raw
        /// colour, [7] bits 0-2 setting flags
        /// </summary>
        public virtual byte[] ToPropertyBytes(int sceneIndex)
        {
            byte[] bytes = new byte[DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeScene_ItemValue)];
            FillPropertyBytes(bytes, sceneIndex);
            return bytes;
        }

        /// <summary>
        /// Fills bytes 0..7, shared by scene items and effect steps
        /// </summary>
        protected void FillPropertyBytes(byte[] bytes, int index)
        {
            bytes[0] = (byte)index;
            bytes[1] = (byte)ItemNumber;
            bytes[2] = Value;
            Array.Copy(ColorValue.ToRaw(ActiveColorType), 0, bytes, 3, 4);
            bytes[7] = (byte)((byte)SettingFlag & 0x07);
        }

        /// <summary>
        /// Writes the entry: kind and index of its item, flags, value, colour kind and raw colour
        /// </summary>
        public virtual XmlElement ToXml(XmlDocument doc, string name)
        {
            XmlElement element = doc.CreateElement(name);
            element.SetAttribute("kind", Item is Group ? XML_KIND_GROUP : XML_KIND_ECG);
            element.SetAttribute("ref", ItemIndex.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("flags", ((byte)SettingFlag).ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("value", Value.ToString(CultureInfo.InvariantCulture));
            ColorValueType type = ActiveColorType;
            if (type != ColorValueType.NoColor)
            {
                element.SetAttribute("ctype", type.ToString());
                element.SetAttribute("color", Convert.ToHexString(ColorValue.ToRaw(type)));
            }
            return element;
        }

        /// <summary>
        /// Reads what ToXml wrote. The item is looked up in the device; false when it is not found.
        /// </summary>
        public virtual bool InitWithXml(DeviceWrapper device, XmlElement element)
        {
            Item = FindItem(device, element.GetAttribute("kind"), int.Parse(element.GetAttribute("ref"), CultureInfo.InvariantCulture));
            if (Item == null)
                return false;
            SettingFlag = (SettingFlags)byte.Parse(element.GetAttribute("flags"), CultureInfo.InvariantCulture);
            Value = byte.Parse(element.GetAttribute("value"), CultureInfo.InvariantCulture);
            if (element.HasAttribute("ctype"))
                ColorValue.FromRaw(Enum.Parse<ColorValueType>(element.GetAttribute("ctype")), Convert.FromHexString(element.GetAttribute("color")));
            return true;
        }

        /// <summary>
        /// Reads an entry of the old format:
        /// &lt;Item Type="Group|ECG" Index="n" Setting="flags" Value="level" Color="8 hex digits"/&gt;.
        /// The colour is taken in the item's colour kind. False when the item is not found.
        /// </summary>
        public virtual bool InitWithOldXml(DeviceWrapper device, XmlElement element)
        {
            Item = FindItem(device, element.GetAttribute("Type"), int.Parse(element.GetAttribute("Index"), CultureInfo.InvariantCulture));
            if (Item == null)
                return false;
            SettingFlag = (SettingFlags)(byte)(byte.Parse(element.GetAttribute("Setting"), CultureInfo.InvariantCulture) & 0x07);
            Value = byte.Parse(element.GetAttribute("Value"), CultureInfo.InvariantCulture);
            if (element.HasAttribute("Color") && ActiveColorType != ColorValueType.NoColor)
                ColorValue.FromRaw(ActiveColorType, Convert.FromHexString(element.GetAttribute("Color")));
            return true;
        }

        /// <summary>
        /// The group or ECG of the device by kind ("group" or "ecg", any case) and index, or null
        /// </summary>
        private static ControllerItem FindItem(DeviceWrapper device, string kind, int index)
        {
            if (string.Equals(kind, XML_KIND_GROUP, StringComparison.OrdinalIgnoreCase))
                return index >= 0 && index < device.Groups.Length ? device.Groups[index] : null;
            if (string.Equals(kind, XML_KIND_ECG, StringComparison.OrdinalIgnoreCase))
                return index >= 0 && index < device.ECGs.Length ? device.ECGs[index] : null;
            return null;
        }
    }
}
