using System.Globalization;
using System.Xml;
using Dalie64.DcaApp.Scenes;
using Dalie64.DcaApp.Templates;

namespace Dalie64.DcaApp.Effects
{
    /// <summary>
    /// One step of an effect: a scene entry with a delay and a colour fade time
    /// </summary>
    public class EffectStep : SceneItem
    {
        /// <summary>
        /// Delay before the next step
        /// </summary>
        public TimeSpanEnum Delay { get; set; }

        /// <summary>
        /// Colour fade time of this step
        /// </summary>
        public ColourFadeIn ColorFadeTime { get; set; }

        /// <summary>
        /// The EFX_Step record: bytes 0..7 as a scene item record with the effect index in byte 0,
        /// [8] delay, [9] colour fade time
        /// </summary>
        public override byte[] ToPropertyBytes(int effectIndex)
        {
            byte[] bytes = new byte[DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEFX_Step)];
            FillPropertyBytes(bytes, effectIndex);
            bytes[8] = (byte)Delay;
            bytes[9] = (byte)ColorFadeTime;
            return bytes;
        }

        /// <summary>
        /// Writes the step as a scene entry plus "delay" and "fade"
        /// </summary>
        public override XmlElement ToXml(XmlDocument doc, string name)
        {
            XmlElement element = base.ToXml(doc, name);
            element.SetAttribute("delay", ((byte)Delay).ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("fade", ((byte)ColorFadeTime).ToString(CultureInfo.InvariantCulture));
            return element;
        }

        public override bool InitWithXml(DeviceWrapper device, XmlElement element)
        {
            if (!base.InitWithXml(device, element))
                return false;
            Delay = (TimeSpanEnum)byte.Parse(element.GetAttribute("delay"), CultureInfo.InvariantCulture);
            ColorFadeTime = (ColourFadeIn)byte.Parse(element.GetAttribute("fade"), CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Reads a step of the old format: as an old scene entry plus Delay="n" FadeTime="n"
        /// </summary>
        public override bool InitWithOldXml(DeviceWrapper device, XmlElement element)
        {
            if (!base.InitWithOldXml(device, element))
                return false;
            Delay = (TimeSpanEnum)byte.Parse(element.GetAttribute("Delay"), CultureInfo.InvariantCulture);
            ColorFadeTime = (ColourFadeIn)byte.Parse(element.GetAttribute("FadeTime"), CultureInfo.InvariantCulture);
            return true;
        }
    }
}
