using System;
using System.Collections.Generic;
using Knx.Ets.Sdk.Communication;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Connection to the property tables of the gateway's application object, over the host's bus access
    /// </summary>
    public class DeviceConnection : IDisposable
    {
        /// <summary>
        /// The property tables of the device; the value is the property id
        /// </summary>
        public enum PropertyType
        {
            PropertyTypeCommand = 51,
            PropertyTypeExtCommand,
            PropertyTypeEVG_Prop,
            PropertyTypeEVG_Static,
            PropertyTypeEVG_Status,
            PropertyTypeEVG_Name,
            PropertyTypeGroup_Name,
            PropertyTypeGroup_Status,
            PropertyTypeGroup_Dyn,
            PropertyTypeGroup_Failure,
            PropertyTypeComissionSync,
            PropertyTypeGTIN,
            PropertyTypeInputTable,
            PropertyTypeInstanceTable,
            PropertyTypeInputStatusTable,
            PropertyTypeInputCommissioningTable,
            PropertyTypeInputNames,
            PropertyTypeConstLightTable,
            PropertyTypeMotionInTable,
            PropertyTypeScene_DimmTime,
            PropertyTypeScene_ItemValue,
            PropertyTypeScene_KnxMap,
            PropertyTypeScene_Name,
            PropertyTypeEFX_Step,
            PropertyTypeEFX_Mode,
            PropertyTypeColourC_Assign,
            PropertyTypeColourC_Event,
            PropertyTypeGeneralFailure,
            PropertyTypeTestResult
        }

        // Bytes per entry and number of entries of each table
        private static readonly Dictionary<PropertyType, (int Size, int Count)> TABLES = new Dictionary<PropertyType, (int, int)> {
            { PropertyType.PropertyTypeCommand, (3, 1) },
            { PropertyType.PropertyTypeExtCommand, (3, 1) },
            { PropertyType.PropertyTypeEVG_Prop, (4, 64) },
            { PropertyType.PropertyTypeEVG_Static, (8, 64) },
            { PropertyType.PropertyTypeEVG_Status, (4, 64) },
            { PropertyType.PropertyTypeEVG_Name, (10, 128) },
            { PropertyType.PropertyTypeGroup_Name, (10, 32) },
            { PropertyType.PropertyTypeGroup_Status, (4, 16) },
            { PropertyType.PropertyTypeGroup_Dyn, (6, 80) },
            { PropertyType.PropertyTypeGroup_Failure, (6, 16) },
            { PropertyType.PropertyTypeComissionSync, (4, 64) },
            { PropertyType.PropertyTypeGTIN, (6, 128) },
            { PropertyType.PropertyTypeInputTable, (6, 32) },
            { PropertyType.PropertyTypeInstanceTable, (7, 128) },
            { PropertyType.PropertyTypeInputStatusTable, (3, 128) },
            { PropertyType.PropertyTypeInputCommissioningTable, (3, 128) },
            { PropertyType.PropertyTypeInputNames, (10, 32) },
            { PropertyType.PropertyTypeConstLightTable, (10, 16) },
            { PropertyType.PropertyTypeMotionInTable, (4, 16) },
            { PropertyType.PropertyTypeScene_DimmTime, (1, 16) },
            { PropertyType.PropertyTypeScene_ItemValue, (8, 1024) },
            { PropertyType.PropertyTypeScene_KnxMap, (1, 16) },
            { PropertyType.PropertyTypeScene_Name, (20, 16) },
            { PropertyType.PropertyTypeEFX_Step, (10, 500) },
            { PropertyType.PropertyTypeEFX_Mode, (1, 16) },
            { PropertyType.PropertyTypeColourC_Assign, (10, 16) },
            { PropertyType.PropertyTypeColourC_Event, (10, 300) },
            { PropertyType.PropertyTypeGeneralFailure, (6, 1) },
            { PropertyType.PropertyTypeTestResult, (4, 64) }
        };

        private IPropertyAccess mBus;
        private readonly int mObjectIndex;

        public DeviceConnection(IPropertyAccess theBus, int theObjectIndex)
        {
            mBus = theBus;
            mObjectIndex = theObjectIndex;
        }

        /// <summary>
        /// Bytes of one entry of the table
        /// </summary>
        public static int ByteCount(PropertyType type) => TABLES[type].Size;

        /// <summary>
        /// Bytes of the whole table
        /// </summary>
        public static int ByteCountTotal(PropertyType type) => TABLES[type].Size * TABLES[type].Count;

        /// <summary>
        /// Reads count entries from the first one
        /// </summary>
        public byte[] ReadProperty(PropertyType type, ushort count) => ReadProperty(type, 1, count);

        /// <summary>
        /// Reads count entries from the 1-based start entry; null when the device refuses
        /// </summary>
        public byte[] ReadProperty(PropertyType type, ushort start, ushort count) => mBus.ReadProperty(mObjectIndex, (int)type, start, count);

        public bool WriteProperty(PropertyType type, byte[] data, ushort count) => WriteProperty(type, data, 1, count);

        /// <summary>
        /// Writes count entries from the 1-based start entry; a longer buffer is sent up to the count
        /// </summary>
        public bool WriteProperty(PropertyType type, byte[] data, ushort start, ushort count)
        {
            int length = Math.Min(data.Length, count * ByteCount(type));
            return mBus.WriteProperty(mObjectIndex, (int)type, start, count, data.AsSpan(0, length).ToArray());
        }

        /// <summary>
        /// Reads the number of entries the device holds for the table
        /// </summary>
        public int ReadPropertyTableSize(PropertyType type)
        {
            byte[] bytes = mBus.ReadProperty(mObjectIndex, (int)type, 0, 1);
            return bytes == null || bytes.Length < 2 ? 0 : (bytes[0] << 8) | bytes[1];
        }

        /// <summary>
        /// Sets the number of entries of the table
        /// </summary>
        public void WritePropertyTableSize(PropertyType type, int size)
        {
            mBus.WriteProperty(mObjectIndex, (int)type, 0, 1, new byte[] { (byte)(size >> 8), (byte)size });
        }

        /// <summary>
        /// Reads the version property (25): major and minor byte
        /// </summary>
        public byte[] ReadVersion() => mBus.ReadProperty(mObjectIndex, 25, 1, 1);

        public void Dispose()
        {
            mBus = null;
        }
    }
}
