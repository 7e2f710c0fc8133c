using System;
using System.Collections.ObjectModel;

namespace Dalie64.DcaApp.Reports
{
    /// <summary>
    /// Test report of the device: the general failure record and the test results of the emergency
    /// ECGs.
    /// <para>General failure record (6 bytes): [0] flags - bit0 DALI line failure, bit1 ECG failure,
    /// bit2 lamp failure, bit3 emergency test failure; [1] failed ECGs; [2] failed lamps; [3] failed
    /// function tests; [4] failed duration tests; [5] battery failures.</para>
    /// </summary>
    public class Report : CommonViewModel
    {
        private readonly byte[] mGeneral = new byte[6];

        public Report(byte[] theGeneralFailureRecord)
        {
            Items = new ObservableCollection<Item>();
            Refresh(theGeneralFailureRecord);
        }

        /// <summary>
        /// Gets the test results, one per emergency ECG
        /// </summary>
        public ObservableCollection<Item> Items { get; }

        public bool LineFailure => (mGeneral[0] & 0x01) != 0;

        public bool EcgFailure => (mGeneral[0] & 0x02) != 0;

        public bool LampFailure => (mGeneral[0] & 0x04) != 0;

        public bool TestFailure => (mGeneral[0] & 0x08) != 0;

        public int EcgFailureCount => mGeneral[1];

        public int LampFailureCount => mGeneral[2];

        public int FunctionTestFailureCount => mGeneral[3];

        public int DurationTestFailureCount => mGeneral[4];

        public int BatteryFailureCount => mGeneral[5];

        /// <summary>
        /// Takes a new general failure record
        /// </summary>
        public void Refresh(byte[] theGeneralFailureRecord)
        {
            Array.Clear(mGeneral);
            Array.Copy(theGeneralFailureRecord, mGeneral, Math.Min(mGeneral.Length, theGeneralFailureRecord.Length));
            NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Adds the test result of a device ECG, or replaces the one it has; the record is copied
        /// </summary>
        public void addReportItem(int theDeviceIndex, int theEcgIndex, string theName, ref byte[] theTestRecord)
        {
            Item item = new Item(theDeviceIndex, theEcgIndex, theName, theTestRecord);
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].DeviceIndex == theDeviceIndex)
                {
                    Items[i] = item;
                    return;
                }
            }
            Items.Add(item);
        }

        /// <summary>
        /// Test result of one emergency ECG (4 bytes): [0] flags - bit0 function test failed, bit1
        /// duration test failed, bit2 battery failure, bit3 emergency lamp failure, bit4 test pending;
        /// [1] battery charge 0..255; [2..3] result of the last duration test in minutes, little-endian.
        /// </summary>
        public class Item
        {
            private readonly byte[] mRecord = new byte[4];

            public Item(int theDeviceIndex, int theEcgIndex, string theName, byte[] theTestRecord)
            {
                DeviceIndex = theDeviceIndex;
                EcgIndex = theEcgIndex;
                Name = theName;
                Array.Copy(theTestRecord, mRecord, Math.Min(mRecord.Length, theTestRecord.Length));
            }

            public int DeviceIndex { get; }

            public int EcgIndex { get; }

            public string Name { get; }

            public bool FunctionTestFailed => (mRecord[0] & 0x01) != 0;

            public bool DurationTestFailed => (mRecord[0] & 0x02) != 0;

            public bool BatteryFailure => (mRecord[0] & 0x04) != 0;

            public bool LampFailure => (mRecord[0] & 0x08) != 0;

            public bool TestPending => (mRecord[0] & 0x10) != 0;

            /// <summary>
            /// Gets the battery charge in percent
            /// </summary>
            public int BatteryCharge => (int)Math.Round(100F * mRecord[1] / 255);

            /// <summary>
            /// Gets the result of the last duration test in minutes
            /// </summary>
            public int DurationMinutes => mRecord[2] | mRecord[3] << 8;
        }
    }
}
