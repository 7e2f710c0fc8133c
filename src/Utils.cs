using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Knx.Ets.Sdk.Project;
using WpfColorPicker.Base;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Conversions shared by the view models
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Gets the in-memory bytes of a blittable value
        /// </summary>
        public static byte[] ToByteArray<T>(T value) where T : struct
        {
            byte[] bytes = new byte[Marshal.SizeOf<T>()];
            MemoryMarshal.Write(bytes, in value);
            return bytes;
        }

        /// <summary>
        /// Builds a blittable value from its in-memory bytes
        /// </summary>
        public static T ToStructure<T>(byte[] bytes) where T : struct
        {
            return MemoryMarshal.Read<T>(bytes);
        }

        /// <summary>
        /// Inserts the item before the first item that follows it in order
        /// </summary>
        public static void SortedInsert<T>(ObservableCollection<T> list, T item) where T : IComparable<T>
        {
            int i = 0;
            while (i < list.Count && list[i].CompareTo(item) <= 0)
                i++;
            list.Insert(i, item);
        }

        /// <summary>
        /// Gets the UTF-8 name of a zero padded name slot
        /// </summary>
        public static string GetItemName(byte[] table, int offset, int length)
        {
            int end = Array.IndexOf(table, (byte)0, offset, length);
            return Encoding.UTF8.GetString(table, offset, (end < 0 ? offset + length : end) - offset);
        }

        /// <summary>
        /// Shortens the text so that its UTF-8 bytes fit the size; null gives an empty text
        /// </summary>
        public static string TruncateToSize(string text, int maxBytes)
        {
            string result = text ?? string.Empty;
            while (Encoding.UTF8.GetByteCount(result) > maxBytes)
                result = result.Substring(0, result.Length - 1);
            return result;
        }

        /// <summary>
        /// Reads an unsigned number of count bytes, most significant byte first
        /// </summary>
        public static ulong ToUInt64(byte[] bytes, int offset, int count)
        {
            ulong value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 8) | bytes[offset + i];
            return value;
        }

        /// <summary>
        /// Gets the [Description] text of an enum value, or its name
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attr = field?.GetCustomAttribute<DescriptionAttribute>();
            return attr != null ? attr.Description : value.ToString();
        }

        /// <summary>
        /// Keeps the first lines of a text; a cut text ends with "..."
        /// </summary>
        public static string TruncateLines(string text, int maxLines)
        {
            string[] lines = text.Split('\n');
            return lines.Length <= maxLines ? text : string.Join("\n", lines, 0, maxLines) + "\n...";
        }

        /// <summary>
        /// Gets the normalised name of an ETS parameter: the part after "PREFIX_n_"
        /// </summary>
        public static string ExtractParamName(ParameterInstanceRef p)
        {
            string[] parts = p.Name.Split('_', 3);
            return parts.Length == 3 ? parts[2] : p.Name;
        }

        /// <summary>
        /// Integer attribute of an element, or the default if missing or not a number
        /// </summary>
        internal static int ReadIntAttribute(XmlElement theElement, string theName, int theDefault)
        {
            return int.TryParse(theElement.GetAttribute(theName), out int value) ? value : theDefault;
        }

        // colour kinds
        /// <summary>
        /// Gets the colour kind a template function sets: NoColor for functions without a colour,
        /// None for codes that are no function
        /// </summary>
        public static ColorValueType ToColorValueType(Templates.TplFunc func)
        {
            switch (func)
            {
                case Templates.TplFunc.SwitchOff:
                case Templates.TplFunc.SwitchOn:
                case Templates.TplFunc.Brightness:
                case Templates.TplFunc.RecallScene:
                case Templates.TplFunc.StartEffect:
                case Templates.TplFunc.StopEffect:
                case Templates.TplFunc.LockManual:
                case Templates.TplFunc.UnlockManual:
                case Templates.TplFunc.MinBrightness:
                case Templates.TplFunc.MaxBrightness:
                    return ColorValueType.NoColor;
                case Templates.TplFunc.ColorTemperature:
                case Templates.TplFunc.ColorTemperatureBrightness:
                    return ColorValueType.TunableWhite;
                case Templates.TplFunc.RGB:
                case Templates.TplFunc.RGBBrightness:
                    return ColorValueType.RGB;
                case Templates.TplFunc.RGBW:
                case Templates.TplFunc.RGBWBrightness:
                    return ColorValueType.RGBW;
                case Templates.TplFunc.XY:
                case Templates.TplFunc.XYBrightness:
                    return ColorValueType.XY;
                default:
                    return ColorValueType.None;
            }
        }

        /// <summary>
        /// True when the type names at least one colour kind (not NoColor, not None)
        /// </summary>
        public static bool IsColorType(ColorValueType type)
        {
            return (type & (ColorValueType.TunableWhite | ColorValueType.RGB | ColorValueType.RGBW | ColorValueType.XY)) != 0
                && (type & ColorValueType.None) == 0;
        }
    }
}
