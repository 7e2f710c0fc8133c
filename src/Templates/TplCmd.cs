using System;
using System.Globalization;
using System.Xml;

namespace Dalie64.DcaApp.Templates
{
    /// <summary>
    /// One timed command of a live template. The ColourC_Event record is:
    /// [0] template index, [1] function, [2..5] value, [6] fade time, [7] weekday mask
    /// (bit 0 Monday .. bit 6 Sunday), [8] minute, [9] bits 0-4 hour, bit 5 overwritable,
    /// bits 6-7 template mode.
    /// </summary>
    public class TplCmd : CommonViewModel
    {
        /// <summary>
        /// XML element name of a template command
        /// </summary>
        public const string XML_NODE_COMMAND = "cmd";

        private readonly byte[] mValue = new byte[4];

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="owner">The template the command belongs to</param>
        /// <param name="function">The command function</param>
        public TplCmd(Tpl owner, TplFunc function)
        {
            Owner = owner;
            CmdFunc = function;
        }

        /// <summary>
        /// The template the command belongs to
        /// </summary>
        public Tpl Owner { get; }

        /// <summary>
        /// Index of the owning template
        /// </summary>
        public int TplIndex
        {
            get { return Owner.Index; }
        }

        /// <summary>
        /// The command function
        /// </summary>
        public TplFunc CmdFunc { get; }

        /// <summary>
        /// Fade time of the command
        /// </summary>
        public ColourFadeIn FadeTime { get; private set; }

        /// <summary>
        /// Days the command runs on: bit 0 Monday .. bit 6 Sunday
        /// </summary>
        public byte Weekdays { get; private set; }

        /// <summary>
        /// Hour of day 0..23
        /// </summary>
        public int CmdHour { get; private set; }

        /// <summary>
        /// Minute 0..59
        /// </summary>
        public int CmdMinute { get; private set; }

        public TplCmd setValue(byte[] value4)
        {
            Array.Copy(value4, mValue, 4);
            return this;
        }

        public TplCmd setFadeTime(byte b)
        {
            FadeTime = (ColourFadeIn)b;
            return this;
        }

        public TplCmd setWeekdays(byte mask)
        {
            Weekdays = mask;
            return this;
        }

        /// <summary>
        /// Sets the time of day from record bytes 8 (minute) and 9 (bits 0-4 hour); the template
        /// flags in bits 5-7 of byte 9 are left out
        /// </summary>
        public TplCmd setDayTime(byte b8, byte b9)
        {
            CmdMinute = b8;
            CmdHour = b9 & 0x1F;
            return this;
        }

        /// <summary>
        /// Tells the views that all values have changed (after the fluent setters)
        /// </summary>
        public TplCmd notifyChanges()
        {
            NotifyPropertyChanged(string.Empty);
            return this;
        }

        /// <summary>
        /// The ColourC_Event record with the template's mode and overwritable flag in byte 9
        /// </summary>
        public byte[] ToPropertyBytes(TplMode mode, bool overwritable)
        {
            byte[] bytes = new byte[DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Event)];
            bytes[0] = (byte)TplIndex;
            bytes[1] = (byte)CmdFunc;
            Array.Copy(mValue, 0, bytes, 2, 4);
            bytes[6] = (byte)FadeTime;
            bytes[7] = Weekdays;
            bytes[8] = (byte)CmdMinute;
            bytes[9] = (byte)((CmdHour & 0x1F) | (overwritable ? 0x20 : 0) | (((byte)mode & 0x03) << 6));
            return bytes;
        }

        /// <summary>
        /// Writes the command: function, value, fade time, weekdays, hour and minute
        /// </summary>
        internal XmlElement ToXml(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement(XML_NODE_COMMAND);
            element.SetAttribute("func", ((byte)CmdFunc).ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("value", Convert.ToHexString(mValue));
            element.SetAttribute("fade", ((byte)FadeTime).ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("days", Weekdays.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("hour", CmdHour.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("minute", CmdMinute.ToString(CultureInfo.InvariantCulture));
            return element;
        }

        /// <summary>
        /// Creates a command of the template from what ToXml wrote
        /// </summary>
        internal static TplCmd FromXml(Tpl owner, XmlElement element)
        {
            TplCmd cmd = new TplCmd(owner, (TplFunc)byte.Parse(element.GetAttribute("func"), CultureInfo.InvariantCulture));
            return cmd.setValue(Convert.FromHexString(element.GetAttribute("value")))
                      .setFadeTime(byte.Parse(element.GetAttribute("fade"), CultureInfo.InvariantCulture))
                      .setWeekdays(byte.Parse(element.GetAttribute("days"), CultureInfo.InvariantCulture))
                      .setDayTime(byte.Parse(element.GetAttribute("minute"), CultureInfo.InvariantCulture), byte.Parse(element.GetAttribute("hour"), CultureInfo.InvariantCulture));
        }
    }
}
