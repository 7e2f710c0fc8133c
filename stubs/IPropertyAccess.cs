// Stand-in for the engineering tool's bus access (Knx.Ets.Sdk.Communication): reads and writes the properties of
// the interface objects of one device. Start elements are 1-based; element 0 holds the number of elements.
namespace Knx.Ets.Sdk.Communication
{
    public interface IPropertyAccess
    {
        /// <summary>
        /// Reads count elements from start; null when the device refuses
        /// </summary>
        byte[] ReadProperty(int theObjectIndex, int thePropertyId, int theStart, int theCount);

        /// <summary>
        /// Writes count elements from start; the element size is the data length divided by count
        /// </summary>
        bool WriteProperty(int theObjectIndex, int thePropertyId, int theStart, int theCount, byte[] theData);
    }
}
