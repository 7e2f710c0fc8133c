using System;
using System.Linq;
using System.Windows;
using System.Xml;
using Dalie64.DcaApp;
using Knx.Ets.Sdk.Communication;
using Xunit;
using Flag = Dalie64.DcaApp.ControllerItem.CommissioningFlag;
using PropertyType = Dalie64.DcaApp.DeviceConnection.PropertyType;

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// ECG channels, device ECGs and groups: the DeviceWrapper jobs against the gateway stand-in, and
    /// the encodings they rest on
    /// </summary>
    public class EcgTests
    {
        // the stand-in's table of a property
        private static void Sync(TestHost host, bool keepExisting = false, bool isDeviceMaster = false)
        {
            // The connection is disposed right after the one synchronize call, so each Sync works
            // on a fresh connection.
            using (DeviceConnection c = host.Connect())
                host.Device.Synchronize(c, host.Indicator, 0, keepExisting, isDeviceMaster);
        }

        // a host whose found ECGs are listed as unassigned
        private static TestHost Listed(params (string, object)[] parameters)
        {
            // No saved blob is passed, so the channel plan comes only from the given parameters.
            TestHost host = TestHost.Create(4, null, parameters);
            // Without this sync the device ECGs are not yet known, and UnassignedDeviceECGs would
            // not hold the found ones that the tests assign from.
            Sync(host);
            return host;
        }

        // the gateway's bus when the device does not answer the first poll of the command property
        private sealed class FirstPollUnanswered : IPropertyAccess
        {
            private readonly IPropertyAccess mDevice;
            /// <summary>
            /// A one-shot flag for this instance: once the first command read has been refused, all
            /// later reads go through.
            /// </summary>
            private bool mPolled;

            public FirstPollUnanswered(IPropertyAccess theDevice) => mDevice = theDevice;

            public byte[] ReadProperty(int theObjectIndex, int thePropertyId, int theStart, int theCount)
            {
                // A null return is the refusal case of IPropertyAccess.ReadProperty, so the job
                // under test must poll the command property again.
                if (thePropertyId == (int)PropertyType.PropertyTypeCommand && !mPolled)
                {
                    mPolled = true;
                    return null;
                }
                return mDevice.ReadProperty(theObjectIndex, thePropertyId, theStart, theCount);
            }

            /// <summary>
            /// Writes are never intercepted; only the first command read differs from the plain
            /// gateway.
            /// </summary>
            public bool WriteProperty(int theObjectIndex, int thePropertyId, int theStart, int theCount, byte[] theData) =>
                mDevice.WriteProperty(theObjectIndex, thePropertyId, theStart, theCount, theData);
        }

        [Fact]
        public void AssignEcgLinksAndUnassignEcgListsTheDeviceEcgAgain()
        {
            // The ETS group value is 1-based: ECG_1_Group 2 gives the linked device ECG group
            // index 1, as asserted below.
            TestHost host = Listed(("ECG_1_Type", 6), ("ECG_1_Group", 2));
            DeviceWrapper dw = host.Device;
            ECG ecg = dw.ECGs[0];
            DevECG dev = dw.DevECGs[2];
            // All four device ECGs found by the sync start out unassigned.
            Assert.Equal(4, dw.UnassignedDeviceECGs.Count);

            // The short address taken over is the device ECG's index (2). The device ECG gets ETS
            // index 0, the channel's own index.
            dw.AssignEcg(ecg, dev);
            Assert.Equal(Flag.PlanAssign, ecg.StateFlag);
            Assert.Same(dev, ecg.DeviceEcg);
            Assert.Equal(2, ecg.ShortAddress);
            Assert.True(dev.IsAssigned);
            Assert.Equal((0, 1), (dev.EtsIndex, dev.GroupIndex));
            Assert.DoesNotContain(dev, dw.UnassignedDeviceECGs);

            // Unassigning only plans the change (PlanUnassign). The short address goes back to
            // 0xFF and the device ECG returns to the unassigned list, sorted by index.
            dw.UnassignEcg(ecg);
            Assert.Equal(Flag.PlanUnassign, ecg.StateFlag);
            Assert.False(ecg.IsAssigned);
            Assert.Equal(0xFF, ecg.ShortAddress);
            Assert.False(dev.IsAssigned);
            Assert.Equal(Group.GROUP_UNASSIGNED, dev.GroupIndex);
            Assert.Equal(new[] { 0, 1, 2, 3 }, dw.UnassignedDeviceECGs.Select(d => d.Index));
        }

        [Fact]
        public void AssigningAnotherDeviceEcgReleasesTheFormerOne()
        {
            TestHost host = Listed(("ECG_1_Type", 6));
            DeviceWrapper dw = host.Device;
            // Re-linking channel 0 from device ECG 1 to device ECG 3 must free device ECG 1 and
            // list it again.
            dw.AssignEcg(dw.ECGs[0], dw.DevECGs[1]);
            dw.AssignEcg(dw.ECGs[0], dw.DevECGs[3]);

            Assert.False(dw.DevECGs[1].IsAssigned);
            Assert.Contains(dw.DevECGs[1], dw.UnassignedDeviceECGs);
            Assert.Equal((3, true), (dw.ECGs[0].ShortAddress, dw.DevECGs[3].IsAssigned));
        }

        [Fact]
        public void EtsGroupParameterMovesTheChannelAndKeepsTheFxList()
        {
            // This host is not synchronized, so only the planned channel and its group membership
            // are checked.
            TestHost host = TestHost.Create(4, null, ("ECG_1_Type", 6), ("ECG_1_Group", 1));
            DeviceWrapper dw = host.Device;
            ECG ecg = dw.ECGs[0];

            // The parameter setter raises ValueChanged, which the wrapper handles: ETS value 3
            // maps to group index 2, and the channel leaves group 0's list.
            host.Parameter("ECG_1_Group").Value = 3;
            Assert.Equal(2, ecg.GroupIndex);
            Assert.Contains(ecg, dw.Groups[2].ECGList);
            Assert.DoesNotContain(ecg, dw.Groups[0].ECGList);
            Assert.DoesNotContain(ecg, dw.FxECGs);

            // ETS value 0 means no group. The channel becomes GROUP_SINGLE and goes to FxECGs, the
            // list of channels that are outside every group.
            host.Parameter("ECG_1_Group").Value = 0;
            Assert.Equal(Group.GROUP_SINGLE, ecg.GroupIndex);
            Assert.Empty(dw.Groups[2].ECGList);
            Assert.Contains(ecg, dw.FxECGs);
        }

        [Fact]
        public void CommissioningWritesTheLinksAndVerifyConfirmsThem()
        {
            // Channel 3 is planned but never assigned, so commissioning must leave it NotPresent.
            TestHost host = Listed(("ECG_1_Type", 6), ("ECG_1_Group", 1), ("ECG_2_Type", 6), ("ECG_3_Type", 6));
            DeviceWrapper dw = host.Device;
            dw.AssignEcg(dw.ECGs[0], dw.DevECGs[1]);
            dw.AssignEcg(dw.ECGs[1], dw.DevECGs[3]);

            // an unanswered poll is polled again
            using (DeviceConnection c = new DeviceConnection(new FirstPollUnanswered(host.Gateway), dw.ObjIndex))
                dw.Commissioning(c, host.Indicator);

            // No messages means the refused first poll was retried without an error.
            Assert.Empty(host.Indicator.Messages);
            // The element layout is type, subtype, group byte, ETS index. Device ECG 1 gets group
            // 0 (ETS group 1) and channel index 0.
            Assert.Equal(new byte[] { 6, 0, 0, 0 }, host.Element(PropertyType.PropertyTypeEVG_Prop, 1));
            // Channel 2 has no group parameter, so the group byte is 16 (GROUP_SINGLE) and the ETS
            // index is 1.
            Assert.Equal(new byte[] { 6, 0, 16, 1 }, host.Element(PropertyType.PropertyTypeEVG_Prop, 3));
            // Device ECG 0 stays unlinked: its group byte and ETS index are both 0xFF.
            Assert.Equal(new byte[] { 6, 0, 0xFF, 0xFF }, host.Element(PropertyType.PropertyTypeEVG_Prop, 0));
            Assert.Equal((Flag.Assigned, Flag.Assigned), (dw.ECGs[0].StateFlag, dw.ECGs[1].StateFlag));
            Assert.Equal(Flag.NotPresent, dw.ECGs[2].StateFlag);
        }

        [Fact]
        public void VerifyMarksAChannelWhoseDeviceEcgIsGoneNotPresent()
        {
            TestHost host = Listed(("ECG_1_Type", 6), ("ECG_1_Group", 1));
            DeviceWrapper dw = host.Device;
            DevECG absent = dw.DevECGs[10];
            absent.Type = 6;
            absent.SubType = 0;
            dw.AssignEcg(dw.ECGs[0], absent);

            using (DeviceConnection c = host.Connect())
                dw.Commissioning(c, host.Indicator);

            // Verify finds no matching record on the device, so the channel is marked NotPresent
            // and a message naming the group index is shown.
            Assert.Equal(Flag.NotPresent, dw.ECGs[0].StateFlag);
            Assert.Contains(host.Indicator.Messages, m => m.Contains("group index"));
        }

        [Fact]
        public void CommissioningVerifiesThePlanPastAStaleLinkToAFreedDeviceEcg()
        {
            (string, object)[] plan = { ("ECG_1_Type", 6), ("ECG_2_Type", 6) };
            DeviceWrapper dw = Listed(plan).Device;
            dw.AssignEcg(dw.ECGs[0], dw.DevECGs[0]);
            dw.AssignEcg(dw.ECGs[1], dw.DevECGs[1]);
            // The saved XML is edited below to mimic a file written before device ECG 0 was freed.
            XmlDocument doc = dw.Serialize();
            // saved before device ECG 0 was freed: channel 1 is still Assigned on it
            ((XmlElement)doc.SelectSingleNode("//ECG[@index='0']")).SetAttribute("state", "Assigned");
            XmlElement freed = (XmlElement)doc.SelectSingleNode("//DevECG[@index='0']");
            // The freed device ECG carries the unassigned group and ETS index 255, while channel 0
            // still claims it.
            freed.SetAttribute("group", Group.GROUP_UNASSIGNED.ToString());
            freed.SetAttribute("ets", "255");
            TestHost host = TestHost.Create(4, doc.OuterXml, plan);

            using (DeviceConnection c = host.Connect())
                host.Device.Commissioning(c, host.Indicator);

            // The stale link must not stop verification of the rest of the plan: channel 1 still
            // ends Assigned and no message is shown.
            Assert.Empty(host.Indicator.Messages);
            Assert.Equal(Flag.Assigned, host.Device.ECGs[1].StateFlag);
        }

        [Fact]
        public void WrittenEcgTablesAreReadBackBySynchronize()
        {
            TestHost host = Listed();
            DeviceWrapper dw = host.Device;
            DevECG dev = dw.DevECGs[1];
            // Channel 5 has no ETS parameters, so its device ECG is written with GROUP_SINGLE
            // (byte 16) and ETS index 5.
            dw.AssignEcg(dw.ECGs[5], dev);
            dev.LongAddress = 0xABCDEF;
            dev.MinValue = 7;
            dev.MinColorTemp = 2700;
            dev.MaxColorTemp = 6500;

            using (DeviceConnection c = host.Connect())
            {
                dw.WriteEcgStaticData(c, host.Indicator);
                dw.WriteEcgPropTable(c, host.Indicator);
            }
            // Static record: long address 0xABCDEF big-endian, MinValue 7, then the colour
            // temperatures little-endian: 2700 is 0x0A8C and 6500 is 0x1964.
            Assert.Equal(new byte[] { 0xAB, 0xCD, 0xEF, 7, 0x8C, 0x0A, 0x64, 0x19 }, host.Element(PropertyType.PropertyTypeEVG_Static, 1));
            Assert.Equal(new byte[] { 6, 0, 16, 5 }, host.Element(PropertyType.PropertyTypeEVG_Prop, 1));
            // Device ECG 10 does not exist. Its record carries 0xFE, which Group.ToIndex maps to
            // GROUP_MISSING, and the sync below reads it back as not existing.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFE, 0xFF }, host.Element(PropertyType.PropertyTypeEVG_Prop, 10));

            // Only isDeviceMaster lets the sync take the channel link from the device tables that
            // were just written.
            Sync(host, isDeviceMaster: true);
            Assert.Same(dev, dw.ECGs[5].DeviceEcg);
            Assert.Equal(Flag.Assigned, dw.ECGs[5].StateFlag);
            Assert.Equal((6, 0, Group.GROUP_SINGLE, 5), (dev.Type, (int)dev.SubType, dev.GroupIndex, dev.EtsIndex));
            Assert.Equal((0xABCDEF, 7, 2700, 6500), (dev.LongAddress, (int)dev.MinValue, (int)dev.MinColorTemp, (int)dev.MaxColorTemp));
            Assert.False(dw.DevECGs[10].Exists);
        }

        [Theory]
        [InlineData(false, false, false)]
        [InlineData(true, false, true)]
        [InlineData(false, true, true)]
        public void SynchronizeTakesDeviceGroupsOnlyWhenAskedTo(bool keepExisting, bool isDeviceMaster, bool isLinked)
        {
            TestHost host = TestHost.Create(4, null, ("ECG_8_Type", 6));
            // Device record 0 says type 6, subtype 0, group 3, ETS index 7, so it points at
            // channel 8 (index 7), which the plan keeps without a group.
            host.SetRecord(PropertyType.PropertyTypeEVG_Prop, 0, 6, 0, 3, 7);
            // With both flags false the device's link and group are ignored: the channel stays
            // NotAssigned and single, and device ECG 0 stays listed unassigned.
            Sync(host, keepExisting, isDeviceMaster);

            DeviceWrapper dw = host.Device;
            ECG ecg = dw.ECGs[7];
            Assert.Equal(isLinked, ecg.DeviceEcg == dw.DevECGs[0]);
            Assert.Equal(isLinked ? 3 : Group.GROUP_SINGLE, ecg.GroupIndex);
            Assert.Equal(isLinked ? Flag.Assigned : Flag.NotAssigned, ecg.StateFlag);
            Assert.Equal(!isLinked, dw.UnassignedDeviceECGs.Contains(dw.DevECGs[0]));
        }

        [Fact]
        public void SynchronizeAsksBeforeTakingChangedDeviceDataOfAnAssignedChannel()
        {
            TestHost host = Listed(("ECG_1_Type", 6), ("ECG_1_Group", 1));
            DeviceWrapper dw = host.Device;
            dw.AssignEcg(dw.ECGs[0], dw.DevECGs[0]);
            // Marks the link as already commissioned, so a different record on the device counts
            // as a conflict.
            dw.ECGs[0].StateFlag = Flag.Assigned;
            // The device now reports group byte 16 (single), while channel 1 is planned in group
            // index 0.
            host.SetRecord(PropertyType.PropertyTypeEVG_Prop, 0, 6, 0, 16, 0);

            Sync(host);

            // One question and one log entry are expected. The link is kept, but the channel falls
            // back to PlanAssign so that it is commissioned again.
            Assert.Single(host.Indicator.Messages);
            Assert.Single(host.Indicator.Log);
            Assert.Same(dw.DevECGs[0], dw.ECGs[0].DeviceEcg);
            Assert.Equal(Flag.PlanAssign, dw.ECGs[0].StateFlag);
        }

        [Fact]
        public void UploadTakesChannelsAndGroupsFromTheDevice()
        {
            TestHost host = TestHost.Create(4);
            // Record 0 links channel 6 (ETS index 5) in group 2. Record 1 (type 8, subtype 2)
            // links channel 4 as single (byte 16).
            host.SetRecord(PropertyType.PropertyTypeEVG_Prop, 0, 6, 0, 2, 5);
            host.SetRecord(PropertyType.PropertyTypeEVG_Prop, 1, 8, 2, 16, 3);
            DeviceWrapper dw = host.Device;

            // The upload takes the links, groups and flags from the device with no channel
            // parameters set in the host.
            using (DeviceConnection c = host.Connect())
                dw.Upload(c, host.Indicator);

            Assert.Empty(host.Indicator.Messages);
            Assert.Same(dw.DevECGs[0], dw.ECGs[5].DeviceEcg);
            Assert.Contains(dw.ECGs[5], dw.Groups[2].ECGList);
            Assert.Same(dw.DevECGs[1], dw.ECGs[3].DeviceEcg);
            Assert.Equal(Group.GROUP_SINGLE, dw.ECGs[3].GroupIndex);
            Assert.Equal((Flag.Assigned, Flag.Assigned), (dw.ECGs[5].StateFlag, dw.ECGs[3].StateFlag));
            // Only device ECGs 2 and 3 are left unlinked after the upload.
            Assert.Equal(new[] { 2, 3 }, dw.UnassignedDeviceECGs.Select(d => d.Index));
            Assert.Contains(dw.ECGs[3], dw.FxECGs);
            Assert.DoesNotContain(dw.ECGs[5], dw.FxECGs);
            Assert.Equal(0x123400, dw.DevECGs[0].LongAddress);
        }

        // the plan of the saved channel model
        private static readonly (string, object)[] SAVED_PARAMS = { ("ECG_1_Type", 6), ("ECG_1_Group", 2), ("Group_2_ColorSetting", 2) };

        // a commissioned channel 1 (group 2) on device ECG 1, saved
        private static XmlDocument SavedAssigned()
        {
            TestHost host = Listed(SAVED_PARAMS);
            DeviceWrapper dw = host.Device;
            dw.AssignEcg(dw.ECGs[0], dw.DevECGs[1]);
            // Set directly so the saved file holds a commissioned link rather than a planned one.
            dw.ECGs[0].StateFlag = Flag.Assigned;
            dw.ECGs[0].Description = "Hall left";
            dw.Groups[1].Description = "Hall";
            dw.DevECGs[1].GTIN = 0x112233445566;
            dw.DevECGs[1].MaxColorTemp = 6500;
            return dw.Serialize();
        }

        /// <summary>
        /// The same plan as the saved file, so the loaded flags are compared against matching ETS
        /// parameters.
        /// </summary>
        private static TestHost Load(string blob) => TestHost.Create(4, blob, SAVED_PARAMS);

        [Fact]
        public void SerializeAndInitializeRoundTripTheChannelModel()
        {
            XmlDocument doc = SavedAssigned();
            DeviceWrapper dw = Load(doc.OuterXml).Device;

            ECG ecg = dw.ECGs[0];
            DevECG dev = dw.DevECGs[1];
            Assert.Same(dev, ecg.DeviceEcg);
            Assert.Equal((Flag.Assigned, 1, "Hall left"), (ecg.StateFlag, ecg.ShortAddress, ecg.Description));
            Assert.Equal(("Hall", ColorSettings.RGB), (dw.Groups[1].Description, dw.Groups[1].EtsColorSetting));
            Assert.Equal((0x123401, 0x112233445566UL), (dev.LongAddress, dev.GTIN));
            Assert.Equal(new[] { 0, 2, 3 }, dw.UnassignedDeviceECGs.Select(d => d.Index));
            XmlDocument again = dw.Serialize();
            // Only the groups, devecgs and ecgs sections must match exactly; other parts of the
            // document are not compared.
            foreach (string section in new[] { "groups", "devecgs", "ecgs" })
                Assert.Equal(doc.DocumentElement[section].OuterXml, again.DocumentElement[section].OuterXml);
            // saved from a fresh start, but loaded without error
            Assert.True(dw.CanRestore);
        }

        [Fact]
        public void ChannelsWithoutEtsParametersTakeTheirPlanFromTheFile()
        {
            XmlDocument doc = SavedAssigned();
            // No parameters are passed, so type 6 and group index 1 can only come from the saved
            // file.
            DeviceWrapper dw = TestHost.Create(4, doc.OuterXml).Device;

            Assert.Equal((6, 1), (dw.ECGs[0].Type, dw.ECGs[0].GroupIndex));
            Assert.Equal(Flag.Assigned, dw.ECGs[0].StateFlag);
            Assert.Equal(ColorSettings.RGB, dw.Groups[1].EtsColorSetting);
        }

        /// <summary>
        /// Each row edits one attribute of the saved file and expects the flag that Initialize
        /// gives the named channel when it is loaded with the saved plan.
        /// </summary>
        [Theory]
        [InlineData("//devecgs/DevECG[@index='1']", "group", "3", 0, Flag.PlanAssign)]
        [InlineData("//ecgs/ECG[@index='0']", "device", "255", 0, Flag.NotAssigned)]
        [InlineData("//ecgs/ECG[@index='0']", "state", "NotPresent", 0, Flag.Unassigned)]
        [InlineData("//ecgs/ECG[@index='1']", "state", "PlanAssign", 1, Flag.NotPresent)]
        public void InitializeNormalisesTheLoadedStateFlags(string element, string attribute, string value, int index, Flag expected)
        {
            // The unedited file holds channel 0 Assigned on device ECG 1 in group index 1.
            XmlDocument doc = SavedAssigned();
            ((XmlElement)doc.SelectSingleNode(element)).SetAttribute(attribute, value);

            // The plan matches SAVED_PARAMS except for the colour setting, so only the edited
            // attribute changes the outcome.
            TestHost host = TestHost.Create(4, doc.OuterXml, ("ECG_1_Type", 6), ("ECG_1_Group", 2));
            Assert.Equal(expected, host.Device.ECGs[index].StateFlag);
        }

        [Fact]
        public void InitWithOldXmlReadsTheLinksOfTheOldFormat()
        {
            // The old format keeps the channel plan and the linked device ECG's data on one ECG
            // element, with dev* attributes and a shortaddress.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Dalie64Controller><Groups><Group index='1' description='Old'/></Groups><ETSECGs>" +
                "<ECG index='0' description='A' type='6' group='1' shortaddress='1' devtype='6' devsubtype='0' devgroup='1' devets='0'/>" +
                "<ECG index='1' type='6' group='16' shortaddress='2' devtype='6' devgroup='16' devets='5'/>" +
                "<ECG index='2' type='6' group='16' shortaddress='3' devtype='6' devgroup='255'/>" +
                "<ECG index='3' type='6' group='4' shortaddress='0' devtype='6' devgroup='16'/>" +
                "<ECG index='4' type='6' group='16' shortaddress='5' devtype='6' devgroup='17' devets='255'/>" +
                "</ETSECGs></Dalie64Controller>");
            // Eight is passed here instead of the four used elsewhere, so that short addresses up
            // to 5 can be found.
            TestHost host = TestHost.Create(8);
            DeviceWrapper dw = host.Device;

            dw.InitWithOldXml(doc.DocumentElement, host.Indicator);

            Assert.Equal("Old", dw.Groups[1].Description);
            Assert.Equal((Flag.Assigned, "A", 1), (dw.ECGs[0].StateFlag, dw.ECGs[0].Description, dw.ECGs[0].GroupIndex));
            Assert.Same(dw.DevECGs[1], dw.ECGs[0].DeviceEcg);
            // Channel 1 has devets 5 instead of its own index and is expected as Backup and
            // unlinked.
            Assert.Equal((Flag.Backup, false), (dw.ECGs[1].StateFlag, dw.ECGs[1].IsAssigned));
            // Channel 2 has devgroup 255 and is expected NotPresent and unlinked.
            Assert.Equal((Flag.NotPresent, false), (dw.ECGs[2].StateFlag, dw.ECGs[2].IsAssigned));
            Assert.Equal(DevECG.UNASSIGNED_ADDR, dw.DevECGs[3].EtsIndex);
            Assert.Equal((Group.GROUP_SINGLE, true), (dw.ECGs[3].GroupIndex, dw.ECGs[3].IsAssigned));
            // Only device ECG 5 stays listed unassigned; channel 4 named it with devets 255.
            Assert.Equal(new[] { 5 }, dw.UnassignedDeviceECGs.Select(d => d.Index));
            Assert.True(dw.CanRestore);
        }

        [Fact]
        public void EcgAndGroupNamesRoundTripThroughTheDevice()
        {
            TestHost host = TestHost.Create(4);
            DeviceWrapper dw = host.Device;
            // Channels run up to index 63 and groups up to 15, so the first and last slots of the
            // name tables are both exercised.
            dw.ECGs[0].Description = "Küche Arbeitsfläche links";
            dw.ECGs[63].Description = "Last";
            dw.Groups[15].Description = "Gruppe 16";
            using (DeviceConnection c = host.Connect())
            {
                dw.WriteEcgNames(c, host.Indicator);
                dw.WriteGroupNames(c, host.Indicator);
                // The names are cleared before they are read back, so the asserted values can only
                // come from the device.
                dw.ECGs[0].Description = dw.ECGs[63].Description = dw.Groups[15].Description = null;
                dw.ReadEcgNames(c, host.Indicator);
                dw.ReadGroupNames(c, host.Indicator);
            }
            // The long name comes back cut to its first 18 characters. A channel with no name
            // comes back as an empty string.
            Assert.Equal("Küche Arbeitsfläch", dw.ECGs[0].Description);
            Assert.Equal(("Last", "Gruppe 16", ""), (dw.ECGs[63].Description, dw.Groups[15].Description, dw.ECGs[1].Description));
        }

        [Fact]
        public void UpdateStatusDataFillsDeviceEcgsAndGroups()
        {
            TestHost host = TestHost.Create(4);
            // Device ECG 2's status record: the last byte 255 is read as Value 100.
            host.SetRecord(PropertyType.PropertyTypeEVG_Status, 2, 0, 2, 0, 255);
            // Group 1's status record: 0x80 sets LifeTimeExceeded, and value 128 scales to 50 (128
            // * 100 / 255, rounded down).
            host.SetRecord(PropertyType.PropertyTypeGroup_Status, 1, 0x80, 0, 0, 128);
            // The group dynamic table holds groups from element 0 on: 0x10, 0x27 is 10000
            // operating hours little-endian, and 5 is the service hours.
            host.SetRecord(PropertyType.PropertyTypeGroup_Dyn, 1, 0x10, 0x27, 0, 0, 5, 0);
            // Device ECGs follow after the 16 group elements, so element 18 feeds device ECG 2:
            // operating hours 0x0201 and service hours 3.
            host.SetRecord(PropertyType.PropertyTypeGroup_Dyn, 16 + 2, 1, 2, 0, 0, 3, 0);
            // Failure counts are taken as they stand. The last byte 51 scales to a FailRate of 20
            // (51 * 100 / 255).
            host.SetRecord(PropertyType.PropertyTypeGroup_Failure, 1, 4, 1, 2, 1, 0, 51);
            DeviceWrapper dw = host.Device;

            using (DeviceConnection c = host.Connect())
                dw.UpdateStatusData(c, host.Indicator);

            DevECG dev = dw.DevECGs[2];
            Assert.Equal((DevECG.DeviceStates.EcgFailure, 100, 0x0201u, 3), (dev.State, (int)dev.Value, dev.OperatingHours, (int)dev.ServiceHours));
            Group grp = dw.Groups[1];
            Assert.Equal((true, 50, 10000u, 5), (grp.LifeTimeExceeded, (int)grp.Value, grp.OperatingHours, (int)grp.ServiceHours));
            Assert.Equal(new byte[] { 4, 1, 2, 1, 0, 20 }, new[] { grp.EcgCount, grp.ConverterCount, grp.LampFailCount, grp.EcgFailCount, grp.ConverterFailCount, grp.FailRate });
        }

        [Fact]
        public void LoadReportDataReportsLinkedEmergencyEcgs()
        {
            TestHost host = Listed(("ECG_1_Type", 1));
            DeviceWrapper dw = host.Device;
            dw.DevECGs[2].Type = 1;
            dw.AssignEcg(dw.ECGs[0], dw.DevECGs[2]);
            // The general failure record gives a test failure, no line failure and one failed
            // function test.
            host.SetRecord(PropertyType.PropertyTypeGeneralFailure, 0, 0x08, 0, 0, 1, 0, 0);
            // Device ECG 2's test result: 0x01 marks the function test failed, 255 is read as 100
            // % charge, and 0x78 is 120 minutes.
            host.SetRecord(PropertyType.PropertyTypeTestResult, 2, 0x01, 255, 0x78, 0);

            using (DeviceConnection c = host.Connect())
            {
                dw.LoadReportData(c, host.Indicator);
                // A second load must not add a second item for the same device ECG.
                dw.LoadReportData(c, host.Indicator);
            }

            Reports.Report report = dw.Report;
            Assert.Equal((true, false, 1), (report.TestFailure, report.LineFailure, report.FunctionTestFailureCount));
            Reports.Report.Item item = Assert.Single(report.Items);
            // The item names the channel 1-based ("ECG 1") for channel index 0.
            Assert.Equal((2, 0, "ECG 1"), (item.DeviceIndex, item.EcgIndex, item.Name));
            Assert.Equal((true, false, 100, 120), (item.FunctionTestFailed, item.BatteryFailure, item.BatteryCharge, item.DurationMinutes));
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData(new byte[] { 0xFF, 2, 0 }, "No new ECG found on the DALI line.")]
        [InlineData(new byte[] { 0xFF, 0, 0 }, null)]
        public void EasyReplaceReadsTheNewDataOrShowsTheAnswer(byte[] reply, string message)
        {
            TestHost host = TestHost.Create(4);
            // The reply decides whether the new device's static data is read (null, or the 0xFF,
            // 0, 0 reply) or a message is shown instead.
            host.Gateway.NextCommandReply = reply;
            host.SetRecord(PropertyType.PropertyTypeEVG_Static, 0, 0xAB, 0xCD, 0xEF, 2);

            host.Device.EasyReplace(host.Indicator);

            Assert.Equal(message == null ? 0xABCDEF : 0xFFFFFF, host.Device.DevECGs[0].LongAddress);
            Assert.Equal(message == null ? new string[0] : new[] { message }, host.Indicator.Messages);
        }

        [Fact]
        public void RestoreAbortsOnAssignmentsNotYetCommissioned()
        {
            TestHost host = Listed(("ECG_1_Type", 6));
            // The link is only planned, never commissioned, so Restore must refuse before it sends
            // any command.
            host.Device.AssignEcg(host.Device.ECGs[0], host.Device.DevECGs[1]);

            host.Device.Restore(host.Indicator);

            Assert.Contains(host.Indicator.Messages, m => m.Contains("not yet been programmed"));
            Assert.Empty(host.Gateway.Commands);
        }

        [Fact]
        public void RestoreWritesTheSavedChannelModelToTheDevice()
        {
            XmlDocument doc = SavedAssigned();
            TestHost host = Load(doc.OuterXml);
            // Zeroes the device's static record, so the asserted bytes can only come from the
            // restore.
            host.SetRecord(PropertyType.PropertyTypeEVG_Static, 1, 0, 0, 0, 0);

            host.Device.Restore(host.Indicator);

            // Long address 0x123401 comes from the saved model, and MaxColorTemp 6500 is 0x1964
            // little-endian.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x01, 1, 0, 0, 0x64, 0x19 }, host.Element(PropertyType.PropertyTypeEVG_Static, 1));
            Assert.Equal(new byte[] { 6, 0, 1, 0 }, host.Element(PropertyType.PropertyTypeEVG_Prop, 1));
            // The saved GTIN 0x112233445566 is written as six big-endian bytes.
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 }, host.Element(PropertyType.PropertyTypeGTIN, 1));
            Assert.Equal(Flag.Assigned, host.Device.ECGs[0].StateFlag);
            // Leaving out the commands whose first byte is 2, the remaining commands must go out
            // in this order.
            Assert.Equal(new byte[] { 4, 1, 5 }, host.Gateway.Commands.Select(c => c[0]).Where(b => b != 2).ToArray());
        }

        [Fact]
        public void ColourValidationAsksAboutEcgsThatCannotShowTheGroupColour()
        {
            // Group 1 wants RGB, which a type 6 subtype 0 device ECG cannot show. Group 3 is
            // MasterRGB with coupling group 0.
            TestHost host = Listed(("ECG_1_Type", 6), ("ECG_1_Group", 1), ("Group_1_ColorSetting", (int)ColorSettings.RGB),
                                   ("Group_3_ColorSetting", (int)ColorSettings.MasterRGB), ("Group_3_CoupleGroup", 0));
            DeviceWrapper dw = host.Device;
            dw.AssignEcg(dw.ECGs[0], dw.DevECGs[0]);
            // Answering No to the question makes both validations return false.
            host.Indicator.Answer = MessageBoxResult.No;

            Assert.False(dw.ValidateEcgType(dw.ECGs[0]));
            Assert.False(dw.ValidateGroupEcgTypes());
            // One message lists both problems: the channel's colour type and the coupling of group
            // 3.
            string text = host.Indicator.Messages.Last();
            Assert.Contains("ECG 1 colour type is not compatible", text);
            Assert.Contains("Group 3 has an invalid master/slave coupling", text);

            // With a subtype 0x04 colour device and group 3 reset to no colour, the whole check
            // passes.
            dw.DevECGs[0].Type = 8;
            dw.DevECGs[0].SubType = 0x04;
            host.Parameter("ECG_1_Type").Value = 8;
            host.Parameter("Group_3_ColorSetting").Value = (int)ColorSettings.None;
            Assert.True(dw.ValidateGroupEcgTypes());
        }

        [Theory]
        [InlineData(6, 0x0F, ColorSettings.TunableWhite, false)]
        [InlineData(8, 0x01, ColorSettings.XY, true)]
        [InlineData(8, 0x02, ColorSettings.TunableWhite, true)]
        [InlineData(8, 0x04, ColorSettings.SlaveRGB, true)]
        [InlineData(8, 0x04, ColorSettings.RGBW, false)]
        [InlineData(8, 0x08, ColorSettings.MasterRGB, true)]
        [InlineData(6, 0x00, ColorSettings.None, true)]
        public void SubtypeBitsGiveTheSupportedColourSettings(int type, byte subType, ColorSettings setting, bool expected)
        {
            // A device ECG built without a wrapper, so only the type and subtype bits decide the
            // answer.
            DevECG dev = new DevECG(null, 0) { Type = type, SubType = subType };
            Assert.Equal(expected, dev.SupportsColorType(setting));
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(15, 15)]
        [InlineData(16, Group.GROUP_SINGLE)]
        [InlineData(0xFF, Group.GROUP_UNASSIGNED)]
        [InlineData(0xFE, Group.GROUP_MISSING)]
        [InlineData(0x20, Group.GROUP_MISSING)]
        public void GroupByteMapsToGroupIndexAndBack(byte raw, int index)
        {
            // Raw bytes 0 to 15 are group indices, 16 is single, 0xFF is unassigned and 0xFE is
            // missing. Any other byte, such as 0x20, is missing and goes back as 0xFE.
            Assert.Equal(index, Group.ToIndex(raw));
            Assert.Equal(raw == 0x20 ? 0xFE : raw, Group.ToRaw(index));
            Assert.Equal(index != Group.GROUP_MISSING, Group.IsValid(index));
        }
    }
}
