using System.Xml;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// One input slot of an ETS input controller, linkable to an instance of a device input
    /// </summary>
    public interface IEtsInput
    {
        /// <summary>
        /// Commissioning state of the slot
        /// </summary>
        ControllerItem.CommissioningFlag CommissionFlag { get; set; }

        /// <summary>
        /// Index of the device input instance the slot is linked to; negative or at least
        /// EtsInstance.ETS_INST_EMPTY means none
        /// </summary>
        int RefIndex { get; }

        /// <summary>
        /// Index of the device input instance the device had the slot linked to (same range rule)
        /// </summary>
        int OriginIndex { get; }

        /// <summary>
        /// The packed controller byte: bits 0–2 controller type, bits 3–7 controller index
        /// </summary>
        byte EtsIndex { get; }

        /// <summary>
        /// The item reference of the slot within its controller (byte 5 of an instance record)
        /// </summary>
        byte Detail { get; }

        /// <summary>
        /// The controller's instance count in the device encoding
        /// </summary>
        byte CodedEtsInstanceCount { get; }

        /// <summary>
        /// Takes the instance count reported by the device (passed on to the controller)
        /// </summary>
        void SetCodedInstanceCount(byte theCode);

        /// <summary>
        /// Links the slot to a device input instance
        /// </summary>
        void AssignTo(int theDeviceInstanceIndex);

        /// <summary>
        /// Writes the slot as an EtsInstance element
        /// </summary>
        XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc);

        /// <summary>
        /// Reads an EtsInstance element
        /// </summary>
        void InitWithXml(DeviceWrapper theDevice, XmlElement theElement);
    }
}
