/*
 * Checks how input controllers and device inputs are sized, linked, written, read and stored by
 * running DeviceWrapper jobs against a TestHost. ReadDevice seeds the host's property tables with
 * one input and four instance records, then runs ReadInputProperties so each test starts from a
 * device already read. WithEmptyDevice runs the same read with nothing seeded. Tests then change
 * ETS parameters, flags or seeded records and check the controllers' item lists, the tables the
 * host holds afterwards, or the XML from Serialize and SerializeDiag. Each job opens its own
 * connection through Run, so writes and reads in one test share state only through the host.
 */
using System;
using System.Linq;
using System.Windows;
using System.Xml;
using Dalie64.DcaApp;
using Xunit;
using Flag = Dalie64.DcaApp.ControllerItem.CommissioningFlag;
using PropertyType = Dalie64.DcaApp.DeviceConnection.PropertyType;

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// Input controllers (motion detectors, push buttons, generic inputs) and device inputs: the
    /// DeviceWrapper jobs against the gateway stand-in, and the encodings they rest on
    /// </summary>
    public class InputTests
    {
        /// <summary>
        /// The ETS values that size the inputs. Motion detector 1 has both sensors with two
        /// presence and one brightness item, push button 1 has two buttons with two instances each,
        /// and generic input 1 has three slots.
        /// </summary>
        private static readonly (string, object)[] PARAMS = {
            ("EnablePushButtons", 1),
            ("MD_1_Sensors", 3), ("MD_1_NumPresence", 2), ("MD_1_NumBrightness", 1), ("MD_1_Description", "Flur"),
            ("PB_1_NumButtons", 2), ("PB_1_NumInstances", 2),
            ("GI_1_NumInstances", 3)
        };

        // device instance records of input 1 (slots 2..5): MD 1 presence 0, MD 1 brightness 0,
        // PB 1 instance 1 of row 0 with 3 buttons and 2 instances, GI 1 slot 1
        private static readonly byte[][] INSTANCES = {
            new byte[] { 1, 0, 3, 0, 0x01, 0x00, 0x12 },
            new byte[] { 1, 1, 4, 0, 0x01, 0x01, 0x12 },
            new byte[] { 1, 2, 1, 0, 0x02, 0x10, 0x23 },
            new byte[] { 1, 3, 0, 0, 0x03, 0x01, 0x03 }
        };
        /// <summary>
        /// Input table record of input 1, seeded at record 1. The read test asserts start slot 2,
        /// four instances and long address 0x123456 from it, and the write test expects it back
        /// byte for byte.
        /// </summary>
        private static readonly byte[] INPUT = { 4, 2, 0x56, 0x34, 0x12, 0x00 };
        /// <summary>
        /// GTIN record seeded at record 65. The read asserts it as the single value 0x001122334455.
        /// </summary>
        private static readonly byte[] GTIN = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 };
        /// <summary>
        /// Constant light record 0. The min/max light, measured and brightness values asserted
        /// after the read come from this record, and WriteConstLightTable must reproduce it
        /// exactly.
        /// </summary>
        private static readonly byte[] CONST_LIGHT = { 51, 0x01, 0x00, 0x00, 0x20, 204, 0x10, 0x00, 0x02, 0x00 };

        /// <summary>
        /// Opens a connection, runs one job on it and disposes it, even if the job throws. Tests
        /// that call this twice get two separate connections to the same host.
        /// </summary>
        private static void Run(TestHost host, Action<DeviceConnection> job)
        {
            using (DeviceConnection c = host.Connect())
                job(c);
        }

        // a gateway that found input 1 with four instances at slots 2..5, read by the plug-in
        private static TestHost ReadDevice()
        {
            // Seeding must come before the read, because ReadInputProperties takes the tables as
            // they stand when it runs.
            TestHost host = TestHost.Create(4, null, PARAMS);
            host.SetRecord(PropertyType.PropertyTypeInputTable, 1, INPUT);
            for (int j = 0; j < INSTANCES.Length; j++)
                host.SetRecord(PropertyType.PropertyTypeInstanceTable, 2 + j, INSTANCES[j]);
            host.SetRecord(PropertyType.PropertyTypeGTIN, 65, GTIN);
            host.SetRecord(PropertyType.PropertyTypeConstLightTable, 0, CONST_LIGHT);
            // The read links instance slots 2..5 to ETS items and takes the device's counts, so
            // tests built on this start from a linked state.
            Run(host, c => host.Device.ReadInputProperties(c, host.Indicator));
            return host;
        }

        // push buttons are sized once InitProperties has run, as ReadInputProperties does
        private static TestHost WithEmptyDevice()
        {
            TestHost host = TestHost.Create(4, null, PARAMS);
            Run(host, c => host.Device.ReadInputProperties(c, host.Indicator));
            return host;
        }

        [Fact]
        public void EtsParametersSizeTheInputsAndAChangeInEtsResizesThem()
        {
            TestHost host = TestHost.Create(4, null, PARAMS);
            MdInput md = host.Device.MDs[0];
            GenInput gi = host.Device.GIs[0];
            // Sensors value 3 maps to MdType.Both. The item count is presence plus brightness: 2 +
            // 1 = 3.
            Assert.Equal((MdInput.MdType.Both, 2, 1, 3, "Flur"), (md.SensorsAvailable, md.NumberOfPresence, md.NumberOfBrightness, md.InputItems.Count, md.Description));
            Assert.Equal(3, gi.InputItems.Count);

            // Item 2 is the single brightness item, because presence items come first. It is kept
            // so the test can check that it survives the resize as the same object.
            IEtsInput brightness = md.InputItems[2];
            // Dropping to one presence item removes a presence slot, so brightness moves from
            // index 2 to index 1 and its Index property follows.
            host.Parameter("MD_1_NumPresence").Value = 1;
            Assert.Equal(2, md.InputItems.Count);
            Assert.Same(brightness, md.InputItems[1]);
            Assert.Equal(1, ((EtsInstance)brightness).Index);
            // With Sensors set to 2 the controller keeps no presence items, which leaves a single
            // item.
            host.Parameter("MD_1_Sensors").Value = 2;
            Assert.Equal((0, 1), (md.NumberOfPresence, md.InputItems.Count));

            host.Parameter("GI_1_NumInstances").Value = 5;
            Assert.Equal(5, gi.InputItems.Count);
        }

        /// <summary>
        /// Runs once on the live device and once on a device rebuilt from its own Serialize output.
        /// This checks that the remapping also works when commissioning flags come from stored XML.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PushButtonCountsChangedInEtsRemapTheAssignedSlots(bool fromStoredData)
        {
            TestHost host = WithEmptyDevice();
            // Items 2 and 3 are button 1, instances 0 and 1 (index = button × 2 + instance). They
            // are flagged so the resize must carry them along, while unflagged item 1 may be
            // replaced.
            host.Device.PBs[0].InputItems[2].CommissionFlag = Flag.PlanAssign;
            host.Device.PBs[0].InputItems[3].CommissionFlag = Flag.Assigned;
            if (fromStoredData)
                host = TestHost.Create(4, host.Device.Serialize().OuterXml, PARAMS);
            BtnInput pb = host.Device.PBs[0];
            // The asserted counts are twice buttons × instances: 2 × 2 × 2 = 8 here.
            Assert.Equal(8, pb.InputItems.Count);
            IEtsInput b1i0 = pb.InputItems[2], b1i1 = pb.InputItems[3], free = pb.InputItems[1];

            // With three instances per button, button 1 starts at index 3, so the flagged items
            // move to 3 and 4, and the list grows to 2 × 2 × 3 = 12.
            host.Parameter("PB_1_NumInstances").Value = 3;
            Assert.Equal(12, pb.InputItems.Count);
            Assert.Same(b1i0, pb.InputItems[3]);
            Assert.Same(b1i1, pb.InputItems[4]);
            Assert.Equal(4, ((EtsInstance)b1i1).Index);
            // Unassigned items are not preserved across the resize; item 1 is a new object
            // afterwards.
            Assert.DoesNotContain(free, pb.InputItems);
        }

        [Fact]
        public void AButtonCountChangedAfterAnInstanceCountOnlyGrowsTheTail()
        {
            TestHost host = WithEmptyDevice();
            BtnInput pb = host.Device.PBs[0];
            // Instances change first, so later button changes run on a layout where button 1
            // already starts at 3 × 1 = 3.
            host.Parameter("PB_1_NumInstances").Value = 3;
            IEtsInput b1i0 = pb.InputItems[3], b1i1 = pb.InputItems[4];
            b1i0.CommissionFlag = Flag.Assigned;
            b1i1.CommissionFlag = Flag.Assigned;

            // Adding button 2 appends its items: 2 × 3 × 3 = 18. Existing button slots keep their
            // indices.
            host.Parameter("PB_1_NumButtons").Value = 3;
            Assert.Equal(18, pb.InputItems.Count);
            Assert.Same(b1i0, pb.InputItems[3]);
            Assert.Same(b1i1, pb.InputItems[4]);
        }

        [Fact]
        public void ShrinkingThePushButtonInstancesKeepsEachSlotOnItsButton()
        {
            TestHost host = WithEmptyDevice();
            BtnInput pb = host.Device.PBs[0];
            host.Parameter("PB_1_NumInstances").Value = 3;
            // With three instances per button, item 2 is button 0 instance 2 and item 3 is button
            // 1 instance 0. Both are assigned, so the shrink must choose which one keeps a place.
            IEtsInput b0i2 = pb.InputItems[2], b1i0 = pb.InputItems[3];
            b0i2.CommissionFlag = Flag.Assigned;
            b1i0.CommissionFlag = Flag.Assigned;

            host.Parameter("PB_1_NumInstances").Value = 2;
            // button 1, instance 0 belongs at 2 * 1 + 0; instance 2 of button 0 has no place any more
            Assert.Same(b1i0, pb.InputItems[2]);
        }

        [Fact]
        public void ReadInputPropertiesLinksTheDeviceInstancesAndTakesTheDeviceCounts()
        {
            TestHost host = ReadDevice();
            DeviceWrapper dw = host.Device;
            DevInput input = Assert.Single(dw.DeviceInputs);
            // Values come from the seeded INPUT and GTIN records. Index 1 is the record number the
            // input was seeded at.
            Assert.Equal((1, 2, 4, 0x123456, 0x001122334455UL), (input.Index, input.StartIndex, input.NumberOfInstances, input.LongAddress, input.GTIN));

            MdInput md = dw.MDs[0];
            BtnInput pb = dw.PBs[0];
            // The items the INSTANCES records point to, in slot order 2..5: MD presence 0, MD
            // brightness 0, push button item 1 and generic input item 1.
            IEtsInput[] linked = { md.InputItems[0], md.InputItems[2], pb.InputItems[1], dw.GIs[0].InputItems[1] };
            for (int j = 0; j < linked.Length; j++)
            {
                // Each link sets both RefIndex and OriginIndex to the slot, and the device
                // instance points back to the item, so the link runs both ways.
                Assert.Equal((Flag.Assigned, 2 + j, 2 + j), (linked[j].CommissionFlag, linked[j].RefIndex, linked[j].OriginIndex));
                Assert.Same(linked[j], dw.DevInstance(2 + j).LinkedItem);
            }
            // Presence item 1 has no device record, so the read leaves it unassigned.
            Assert.Equal(Flag.NotAssigned, md.InputItems[1].CommissionFlag);
            Assert.True(md.CanCalibrate);

            // the device's coded count 0x23: 3 buttons, 2 instances, written back to ETS
            Assert.Equal((3, 2, 12), (pb.NumberOfButtons, pb.NumberOfInstances, pb.InputItems.Count));
            // The device's button count overrides the ETS value of 2 that PARAMS set.
            Assert.Equal(3, host.Parameter("PB_1_NumButtons").Value);

            Assert.Equal((20, 80), (md.MinLightValue, md.MaxLightValue));
            Assert.Equal((256, 4096, 32, 512), (md.MinMeasuredValue, md.MaxMeasuredValue, md.MinBrightnessValue, md.MaxBrightnessValue));
        }

        [Fact]
        public void InputTablesWrittenAreWhatTheDeviceReported()
        {
            TestHost host = ReadDevice();
            foreach (PropertyType t in new[] { PropertyType.PropertyTypeInputTable, PropertyType.PropertyTypeInstanceTable, PropertyType.PropertyTypeGTIN })
                for (int i = 0; i < 128 && (t != PropertyType.PropertyTypeInputTable || i < 32); i++)
                    Array.Clear(host.Element(t, i));

            Run(host, c =>
            {
                host.Device.WriteInputPropTable(c, host.Indicator);
                host.Device.WriteInstancePropTable(c, host.Indicator);
                host.Device.WriteGTINPropTable(c, host.Indicator);
            });

            Assert.Equal(INPUT, host.Element(PropertyType.PropertyTypeInputTable, 1));
            // Record 0 had no device input, so the write marks it with INPUT_UNASSIGNED in its
            // first byte.
            Assert.Equal(DevInput.INPUT_UNASSIGNED, host.Element(PropertyType.PropertyTypeInputTable, 0)[0]);
            for (int j = 0; j < INSTANCES.Length; j++)
                Assert.Equal(INSTANCES[j], host.Element(PropertyType.PropertyTypeInstanceTable, 2 + j));
            Assert.Equal(GTIN, host.Element(PropertyType.PropertyTypeGTIN, 65));
        }

        [Fact]
        public void WriteConstLightTableWritesTheCalibrationThatWasRead()
        {
            TestHost host = ReadDevice();
            // Clearing record 0 proves that the record checked afterwards was written from the
            // values held since the read.
            Array.Clear(host.Element(PropertyType.PropertyTypeConstLightTable, 0));

            Run(host, c => host.Device.WriteConstLightTable(c, host.Indicator));

            Assert.Equal(CONST_LIGHT, host.Element(PropertyType.PropertyTypeConstLightTable, 0));
            // Records 1..15 had no calibration and are written as all 0xFF.
            Assert.All(Enumerable.Range(1, 15), i => Assert.All(host.Element(PropertyType.PropertyTypeConstLightTable, i), b => Assert.Equal(0xFF, b)));
        }

        [Fact]
        public void InputCommissioningWritesTheLinksAndTheSyncCompletesThePlan()
        {
            TestHost host = ReadDevice();
            DeviceWrapper dw = host.Device;
            IEtsInput gi = dw.GIs[0].InputItems[2];
            IEtsInput md = dw.MDs[0].InputItems[2];
            // brightness moves from slot 3 to slot 5, GI slot 2 takes slot 3
            md.AssignTo(5);
            md.CommissionFlag = Flag.PlanExchange;
            gi.AssignTo(3);
            gi.CommissionFlag = Flag.PlanAssign;

            Run(host, c => dw.InputCommissioning(c, host.Indicator));

            // Slot 3 now carries the generic input's record, slot 5 the brightness record, and
            // slot 2 keeps presence 0.
            Assert.Equal(new byte[] { 0x03, 0x02, 0x03 }, host.Element(PropertyType.PropertyTypeInputCommissioningTable, 3));
            Assert.Equal(new byte[] { 0x01, 0x01, 0x12 }, host.Element(PropertyType.PropertyTypeInputCommissioningTable, 5));
            Assert.Equal(new byte[] { 0x01, 0x00, 0x12 }, host.Element(PropertyType.PropertyTypeInputCommissioningTable, 2));
            // Slot 6 lies past the input's instances 2..5 and is written as all 0xFF.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF }, host.Element(PropertyType.PropertyTypeInputCommissioningTable, 6));
            // After the sync the planned flags become Assigned and both indices take the new slot.
            Assert.Equal((Flag.Assigned, 3, 3), (gi.CommissionFlag, gi.RefIndex, gi.OriginIndex));
            Assert.Equal((Flag.Assigned, 5, 5), (md.CommissionFlag, md.RefIndex, md.OriginIndex));
            Assert.Same(md, dw.DevInstance(5).LinkedItem);
            // A plan that fits the device raises no prompt.
            Assert.Empty(host.Indicator.Messages);
        }

        [Fact]
        public void ReadInputStatusTakesInstanceStatesAndMotionDiagnostics()
        {
            TestHost host = ReadDevice();
            // Status record for slot 3: state 1 and value bytes 0x01 0x2C give 0x012C = 300.
            host.SetRecord(PropertyType.PropertyTypeInputStatusTable, 3, 1, 0x01, 0x2C);
            // Motion record of detector 0: state 2, presence 1, brightness 0x0258 = 600.
            host.SetRecord(PropertyType.PropertyTypeMotionInTable, 0, 2, 1, 0x02, 0x58);

            Run(host, c => host.Device.ReadInputStatus(c, host.Indicator));

            DevInputInstance instance = host.Device.DevInstance(3);
            Assert.Equal((1, 300), (instance.State, instance.Value));
            MdInput md = host.Device.MDs[0];
            Assert.Equal((2, 1, 600), (md.DiagState, md.DiagPresence, md.DiagBrightness));
            // A successful status read sets the time of the last sync.
            Assert.NotNull(host.Device.LastInputSync);
        }

        [Fact]
        public void SerializeAndInitializeKeepTheInputsAndTheirLinks()
        {
            TestHost read = ReadDevice();
            // The XML blob carries both the ETS-side items and the device input records.
            string blob = read.Device.Serialize().OuterXml;

            TestHost host = TestHost.Create(4, blob, PARAMS);
            DeviceWrapper dw = host.Device;
            DevInput input = Assert.Single(dw.DeviceInputs);
            Assert.Equal((1, 2, 4, 0x123456, 0x001122334455UL), (input.Index, input.StartIndex, input.NumberOfInstances, input.LongAddress, input.GTIN));
            // The raw instance records must match after the round trip, not just the decoded
            // fields.
            Assert.Equal(read.Device.DeviceInputs[0].InstancePropertiesToByteArray(), input.InstancePropertiesToByteArray());
            Assert.Equal((3, 2, 12), (dw.PBs[0].NumberOfButtons, dw.PBs[0].NumberOfInstances, dw.PBs[0].InputItems.Count));
            Assert.Same(dw.PBs[0].InputItems[1], dw.DevInstance(4).LinkedItem);
            Assert.Equal((Flag.Assigned, 4), (dw.PBs[0].InputItems[1].CommissionFlag, dw.PBs[0].InputItems[1].OriginIndex));
            MdInput md = dw.MDs[0];
            Assert.Equal((256, 4096, 20, "Flur"), (md.MinMeasuredValue, md.MaxMeasuredValue, md.MinLightValue, md.Description));

            // a file of another type token resets the inputs to the ETS parameters
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(blob);
            // Passing a type token other than XML_ATTR_TYPTOKEN drops device inputs and links, and
            // rebuilds items from the ETS parameters with every item unassigned and RefIndex -1.
            dw.Initialize(doc.DocumentElement, host.Indicator, "e64");
            Assert.Empty(dw.DeviceInputs);
            Assert.Equal(3, md.InputItems.Count);
            Assert.All(md.InputItems.Concat(dw.PBs[0].InputItems), i => Assert.Equal((Flag.NotAssigned, -1), (i.CommissionFlag, i.RefIndex)));
            Assert.Null(dw.DevInstance(2).LinkedItem);

            // a cleared device takes its motion detectors from a file again
            dw.Clear();
            dw.Initialize(doc.DocumentElement, host.Indicator, DeviceWrapper.XML_ATTR_TYPTOKEN);
            Assert.Equal((4096, 20, "Flur"), (dw.MDs[0].MaxMeasuredValue, dw.MDs[0].MinLightValue, dw.MDs[0].Description));
        }

        [Fact]
        public void SerializeDiagWritesInputsAndMotionDiagnostics()
        {
            TestHost host = ReadDevice();
            // Status for slot 2 has value bytes 0x00 0x07, written as "7" on the first instance
            // element.
            host.SetRecord(PropertyType.PropertyTypeInputStatusTable, 2, 1, 0x00, 0x07);
            host.SetRecord(PropertyType.PropertyTypeMotionInTable, 0, 2, 1, 0x01, 0x2C);
            Run(host, c => host.Device.ReadInputStatus(c, host.Indicator));

            XmlElement root = host.Device.SerializeDiag().DocumentElement;

            Assert.Equal("diagnose", root.Name);
            XmlElement input = Assert.Single(root["inputs"].ChildNodes.Cast<XmlElement>());
            // The input element has one child per instance; the seeded input has four.
            Assert.Equal(("1", 4), (input.GetAttribute("index"), input.ChildNodes.Count));
            Assert.Equal("7", ((XmlElement)input.FirstChild).GetAttribute("value"));
            XmlElement md = (XmlElement)root["mds"].FirstChild;
            // Brightness 0x012C = 300 from the motion record, and sensors as the MdType name.
            Assert.Equal(("300", "Both"), (md.GetAttribute("brightness"), md.GetAttribute("sensors")));
            // Every motion detector up to MAX_MD_COUNT gets an element, whether or not it is
            // configured.
            Assert.Equal(MdInput.MAX_MD_COUNT, root["mds"].ChildNodes.Count);
        }

        [Fact]
        public void InputNamesWrittenAreReadBack()
        {
            TestHost host = TestHost.Create(4, null, PARAMS);
            DeviceWrapper dw = host.Device;
            // Detector 1 and the last one (index 15) get names. Detector 0 keeps "Flur" from ETS,
            // so three written names and an empty one can be checked.
            dw.MDs[1].Description = "Büro Süd";
            dw.MDs[15].Description = "Lager";
            Run(host, c => dw.WriteInputNames(c, host.Indicator));
            // Overwriting every name before the read proves the values afterwards came from the
            // device.
            foreach (MdInput md in dw.MDs)
                md.Description = "x";

            Run(host, c => dw.ReadInputNames(c, host.Indicator));

            // Detector 2 was never named and reads back as an empty string.
            Assert.Equal(("Flur", "Büro Süd", "Lager", ""), (dw.MDs[0].Description, dw.MDs[1].Description, dw.MDs[15].Description, dw.MDs[2].Description));
        }

        [Fact]
        public void ValidateInputParameterAsksOnAMismatch()
        {
            TestHost host = ReadDevice();
            DevInput input = host.Device.DeviceInputs[0];
            // A record built from the input's own bytes matches, so the check passes without
            // asking.
            DevInputProp same = Utils.ToStructure<DevInputProp>(input.ToPropertyBytes());
            Assert.True(host.Device.ValidateInputParameter(input, same));
            Assert.Empty(host.Indicator.Messages);

            // The No answer to the mismatch prompt makes ValidateInputParameter return false.
            host.Indicator.Answer = MessageBoxResult.No;
            DevInputProp other = same;
            other.LongAdr = 0x654321;
            Assert.False(host.Device.ValidateInputParameter(input, other));
            // The message shows the long addresses as hex digits, the expected one first.
            Assert.Contains("Expected 123456, read 654321", Assert.Single(host.Indicator.Messages));
        }

        [Fact]
        public void ItemReferencesDecodeToTheirSlotsAndCodedCountsRoundTrip()
        {
            TestHost host = WithEmptyDevice();
            DeviceWrapper dw = host.Device;
            EtsInputController[] controllers = { dw.MDs[0], dw.PBs[0], dw.GIs[0] };
            foreach (EtsInputController ctrl in controllers)
                foreach (IEtsInput item in ctrl.InputItems)
                {
                    // EtsIndex holds the controller kind in its low three bits and the controller
                    // number above them. Decoding it together with Detail must lead back to the
                    // same item and controller.
                    Assert.Same(item, dw.EtsInputInstanceOf(item.EtsIndex & 0x07, item.EtsIndex >> 3, item.Detail, out EtsInputController found));
                    Assert.Same(ctrl, found);
                }

            IEtsInput pbItem = dw.PBs[0].InputItems[0];
            // The coded count holds buttons in the high nibble and instances in the low nibble, as
            // 0x23 and 0x34 show. 0x34 gives 4 buttons, 3 instances and 2 × 4 × 3 = 24 items.
            pbItem.SetCodedInstanceCount(0x34);
            Assert.Equal((4, 3, 24), (dw.PBs[0].NumberOfButtons, dw.PBs[0].NumberOfInstances, dw.PBs[0].InputItems.Count));
            // Every push button item reports the same coded count after the change.
            Assert.Equal(0x34, dw.PBs[0].InputItems[5].CodedEtsInstanceCount);
            // Setting the coded count on an item also updates the ETS parameters.
            Assert.Equal((4, 3), (host.Parameter("PB_1_NumButtons").Value, host.Parameter("PB_1_NumInstances").Value));
        }

        [Fact]
        public void APresenceReferencePastTheCountWrapsToAPresenceSlot()
        {
            TestHost host = TestHost.Create(4, null, PARAMS);
            MdInput md = host.Device.MDs[0];
            // presence number 2 with two presence sensors wraps to presence 0
            Assert.Same(md.InputItems[0], host.Device.EtsInputInstanceOf(EtsInputController.ETS_INPUT_MD, 0, 0x20, out _));
        }
    }
}
