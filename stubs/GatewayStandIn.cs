// Stand-in for the DALI gateway device on the bus (no device is reachable here). It keeps each property as
// elements of bytes as written, answers what it holds, carries out a command written to the command property
// and leaves the reply "done" (byte 0 = 0), and on the ECG and input commissioning commands takes the
// commissioning records into its ECG property and instance tables. It is a plain stand-in, not a model of the device.
using System;
using System.Collections.Generic;
using Knx.Ets.Sdk.Communication;

namespace Stubs.Device
{
    public class GatewayStandIn : IPropertyAccess
    {
        // The one interface object of the gateway; its property 25 is the version
        public const int OBJECT_INDEX = 0;
        public const int PID_VERSION = 25;
        // Property ids and element layout of the gateway's tables
        public const int PID_COMMAND = 51;
        public const int PID_EXT_COMMAND = 52;
        public const int PID_ECG_PROP = 53;
        public const int PID_ECG_STATIC = 54;
        public const int PID_COMMISSION_SYNC = 61;
        public const int PID_INSTANCE_TABLE = 64;
        public const int PID_INPUT_COMMISSIONING = 66;
        public const byte CMD_PLUGIN_SYNC = 1;
        public const byte CMD_MD_SYNC = 2;
        public const int ECG_COUNT = 64;

        private class Property
        {
            public int Size;
            public List<byte[]> Elements = new List<byte[]>();
        }

        private readonly Dictionary<int, Property> mProperties = new Dictionary<int, Property>();

        // Element size, element count and fill byte of the tables the device has from the start
        private static readonly (int Pid, int Size, int Count, byte Fill)[] TABLES = {
            (51, 3, 1, 0), (52, 3, 1, 0), (53, 4, 64, 0xFF), (54, 8, 64, 0), (55, 4, 64, 0), (56, 10, 128, 0),
            (57, 10, 32, 0), (58, 4, 16, 0), (59, 6, 80, 0), (60, 6, 16, 0), (61, 4, 64, 0xFF), (62, 6, 128, 0),
            (63, 6, 32, 0), (64, 7, 128, 0), (65, 3, 128, 0), (66, 3, 128, 0xFF), (67, 10, 32, 0), (68, 10, 16, 0xFF),
            (69, 4, 16, 0), (70, 1, 16, 0), (71, 8, 1024, 0xFF), (72, 1, 16, 0), (73, 20, 16, 0), (74, 10, 500, 0xFF),
            (75, 1, 16, 0), (76, 10, 16, 0), (77, 10, 300, 0xFF), (78, 6, 1, 0), (79, 4, 64, 0)
        };

        /// <summary>
        /// A gateway that found the given number of ECGs (type 6) on its DALI line
        /// </summary>
        public GatewayStandIn(int theEcgsFound)
        {
            foreach (var t in TABLES)
            {
                Property p = Get(t.Pid, true);
                p.Size = t.Size;
                for (int i = 0; i < t.Count; i++)
                {
                    byte[] e = new byte[t.Size];
                    Array.Fill(e, t.Fill);
                    p.Elements.Add(e);
                }
            }
            for (int i = 0; i < ECG_COUNT; i++)
            {
                // an ECG found on the line: type, subtype, no group, no ETS index; else no device
                Element(PID_ECG_PROP, i)[0] = (byte)(i < theEcgsFound ? 6 : 0xFF);
                Element(PID_ECG_PROP, i)[1] = (byte)(i < theEcgsFound ? 0 : 0xFF);
                Element(PID_ECG_PROP, i)[2] = (byte)(i < theEcgsFound ? 0xFF : 0xFE);
                if (i < theEcgsFound)
                {
                    byte[] s = Element(PID_ECG_STATIC, i);
                    s[0] = 0x12; s[1] = 0x34; s[2] = (byte)i; s[3] = 1;
                }
            }
        }

        /// <summary>
        /// Firmware version, read as the version property: major and minor byte
        /// </summary>
        public byte[] Version { get; set; } = new byte[] { 3, 0 };

        /// <summary>
        /// The reply the device leaves after the next command instead of "done"
        /// </summary>
        public byte[] NextCommandReply { get; set; }

        /// <summary>
        /// The commands written, in order, as raw records
        /// </summary>
        public List<byte[]> Commands { get; } = new List<byte[]>();

        /// <summary>
        /// Gets one element of a property of the application object (0-based)
        /// </summary>
        public byte[] Element(int thePropertyId, int theIndex)
        {
            return Get(thePropertyId, true).Elements[theIndex];
        }

        public byte[] ReadProperty(int theObjectIndex, int thePropertyId, int theStart, int theCount)
        {
            if (theObjectIndex == OBJECT_INDEX && thePropertyId == PID_VERSION)
                return (byte[])Version.Clone();
            Property p = theObjectIndex == OBJECT_INDEX ? Get(thePropertyId, false) : null;
            if (p == null)
                return null;
            if (theStart == 0)
                return new byte[] { (byte)(p.Elements.Count >> 8), (byte)p.Elements.Count };
            int count = Math.Min(theCount, p.Elements.Count - theStart + 1);
            if (count <= 0)
                return null;
            byte[] result = new byte[count * p.Size];
            for (int i = 0; i < count; i++)
                Array.Copy(p.Elements[theStart - 1 + i], 0, result, i * p.Size, p.Size);
            return result;
        }

        public bool WriteProperty(int theObjectIndex, int thePropertyId, int theStart, int theCount, byte[] theData)
        {
            if (theObjectIndex != OBJECT_INDEX || theData == null || theCount <= 0)
                return false;
            Property p = Get(thePropertyId, true);
            if (theStart == 0)
            {
                // element 0 sets the number of elements
                int n = theData.Length >= 2 ? (theData[0] << 8) | theData[1] : theData[0];
                while (p.Elements.Count < n)
                    p.Elements.Add(new byte[p.Size]);
                p.Elements.RemoveRange(n, p.Elements.Count - n);
                return true;
            }
            int size = theData.Length / theCount;
            if (size != p.Size)
            {
                p.Size = size;
                p.Elements.Clear();
            }
            while (p.Elements.Count < theStart - 1 + theCount)
                p.Elements.Add(new byte[size]);
            for (int i = 0; i < theCount; i++)
                p.Elements[theStart - 1 + i] = theData.AsSpan(i * size, size).ToArray();
            if (thePropertyId == PID_COMMAND || thePropertyId == PID_EXT_COMMAND)
                Execute(thePropertyId, p, theData);
            return true;
        }

        private void Execute(int thePropertyId, Property theCommandProperty, byte[] theCommand)
        {
            Commands.Add(theCommand);
            if (thePropertyId == PID_COMMAND && theCommand[0] == CMD_PLUGIN_SYNC)
            {
                // take group and ETS index of each commissioning record for the ECGs present
                for (int i = 0; i < ECG_COUNT; i++)
                {
                    byte[] prop = Element(PID_ECG_PROP, i);
                    byte[] sync = Element(PID_COMMISSION_SYNC, i);
                    if (prop[2] != 0xFE)
                    {
                        prop[2] = sync[2];
                        prop[3] = sync[3];
                    }
                }
            }
            if (thePropertyId == PID_COMMAND && theCommand[0] == CMD_MD_SYNC)
            {
                // ETS index, detail and coded instance count of each commissioning record go into bytes 4-6
                // of its instance; an empty record clears them, an unassigned one leaves the instance
                Property instances = Get(PID_INSTANCE_TABLE, true);
                for (int i = 0; i < instances.Elements.Count; i++)
                {
                    byte[] record = Element(PID_INPUT_COMMISSIONING, i);
                    if (record[0] == 0xFE)
                        Array.Fill(instances.Elements[i], (byte)0xFF, 4, 3);
                    else if (record[0] != 0xFF)
                        Array.Copy(record, 0, instances.Elements[i], 4, 3);
                }
            }
            byte[] reply = NextCommandReply ?? new byte[theCommandProperty.Size];
            NextCommandReply = null;
            theCommandProperty.Elements[0] = (byte[])reply.Clone();
        }

        private Property Get(int thePropertyId, bool create)
        {
            if (!mProperties.TryGetValue(thePropertyId, out Property p) && create)
            {
                p = new Property { Size = 1 };
                mProperties[thePropertyId] = p;
            }
            return p;
        }
    }
}
