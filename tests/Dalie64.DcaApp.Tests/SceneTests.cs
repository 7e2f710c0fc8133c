/*
 * Checks how scenes, effects and live templates are written to and read from a TestHost, how their
 * device records are encoded, and how they survive Serialize, Initialize and the old XML format.
 * Helper methods build scene items, effect steps and template commands on the groups and ECGs that
 * PARAMS configures. Records flattens items into hex strings so whole lists compare in one assert.
 * The Jobs tests run device writes and reads over one connection and check the restored objects,
 * prompts and dirty flags. The Rules tests pin single record encodings and the checks behind the
 * jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;
using Dalie64.DcaApp.Effects;
using Dalie64.DcaApp.Scenes;
using Dalie64.DcaApp.Templates;
using WpfColorPicker.Base;
using Xunit;
using PropertyType = Dalie64.DcaApp.DeviceConnection.PropertyType;

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// Scenes, effects and live templates: the device jobs and the rules they rest on
    /// </summary>
    public class SceneTests
    {
        // group 1 plans RGB, ECG 2 is a tunable white single channel, ECG 3 belongs to group 1
        private static readonly (string, object)[] PARAMS = {
            ("Group_1_ColorSetting", (int)ColorSettings.RGB),
            ("ECG_2_Type", 6), ("ECG_2_ColorSetting", (int)ColorSettings.TunableWhite),
            ("ECG_3_Type", 6), ("ECG_3_Group", 1)
        };

        /// <summary>
        /// The optional blob is saved XML that the new device initializes from; without it the
        /// device starts from the ETS parameters alone.
        /// </summary>
        private static TestHost Create(string blob = null) => TestHost.Create(4, blob, PARAMS);

        /// <summary>
        /// A scene item for group 0 with value and RGB colour. The red channel is a parameter so
        /// records from different scenes can be told apart.
        /// </summary>
        private static SceneItem GroupItem(TestHost host, byte red) => new SceneItem {
            Item = host.Device.Groups[0], SettingFlag = SettingFlags.Value | SettingFlags.Color, Value = 200,
            ColorValue = { Red = red, Green = 2, Blue = 3 }
        };

        /// <summary>
        /// A colour-only item for ECGs[1], the tunable white ECG 2 from PARAMS, so it carries a
        /// colour temperature.
        /// </summary>
        private static SceneItem EcgItem(TestHost host) => new SceneItem {
            Item = host.Device.ECGs[1], SettingFlag = SettingFlags.Color | SettingFlags.FadeColor, Value = 10,
            ColorValue = { ColorTemperature = 2700 }
        };

        /// <summary>
        /// An effect step with value and colour on the given item. Only the delay varies between
        /// steps.
        /// </summary>
        private static EffectStep Step(ControllerItem item, TimeSpanEnum delay) => new EffectStep {
            Item = item, SettingFlag = SettingFlags.Value | SettingFlags.Color, Value = 99, Delay = delay,
            ColorFadeTime = ColourFadeIn.Sec2_8, ColorValue = { Red = 7, Green = 8, Blue = 9, ColorTemperature = 4000 }
        };

        /// <summary>
        /// Note the argument order: setDayTime takes the minute first, while this helper takes the
        /// hour first.
        /// </summary>
        private static TplCmd Command(Tpl tpl, TplFunc func, byte hour, byte minute) =>
            new TplCmd(tpl, func).setValue(new byte[] { 1, 2, 3, 4 }).setFadeTime(5).setWeekdays(0x1F).setDayTime(minute, hour);

        /// <summary>
        /// Joins each item's record for the given scene or effect number as hex, so lists are
        /// compared by their encoded bytes.
        /// </summary>
        private static string Records(IEnumerable<SceneItem> items, int index) =>
            string.Join(" ", items.Select(i => Convert.ToHexString(i.ToPropertyBytes(index))));

        /// <summary>
        /// Uses the template's mode and overwritable flag, because these set flag bits in each
        /// command record.
        /// </summary>
        private static string Records(Tpl tpl) =>
            string.Join(" ", tpl.Commands.Select(c => Convert.ToHexString(c.ToPropertyBytes(tpl.Mode, tpl.IsOverwritable))));

        #region Jobs
        [Fact]
        public void WriteScenes_ReadScenes_RestoresMapFadeTimesAndItems()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            dw.Scenes[0].Items.Add(GroupItem(host, 1));
            dw.Scenes[0].Items.Add(EcgItem(host));
            dw.Scenes[0].ColorFadeTime = ColourFadeIn.Sec4_0;
            dw.Scenes[0].KnxSceneNumber = 40;
            dw.Scenes[5].Items.Add(GroupItem(host, 50));
            dw.Scenes[5].KnxSceneNumber = 64;
            // The expected records are taken before the write, so the comparison after the read
            // checks the full round trip.
            string scene0 = Records(dw.Scenes[0].Items, 0), scene5 = Records(dw.Scenes[5].Items, 5);

            using (DeviceConnection conn = host.Connect())
            {
                Assert.True(dw.WriteScenes(conn, host.Indicator, false));
                // Clearing items and fade times between write and read proves the values
                // afterwards came from the device.
                foreach (Scene s in dw.Scenes)
                {
                    s.Items.Clear();
                    s.ColorFadeTime = ColourFadeIn.None;
                }
                dw.ReadScenes(conn, host.Indicator, false);
            }

            Assert.Empty(host.Indicator.Messages);
            Assert.Equal(scene0, Records(dw.Scenes[0].Items, 0));
            Assert.Equal(scene5, Records(dw.Scenes[5].Items, 5));
            Assert.Equal(ColourFadeIn.Sec4_0, dw.Scenes[0].ColorFadeTime);
            Assert.Equal(40, dw.Scenes[0].KnxSceneNumber);
            Assert.Equal(64, dw.Scenes[5].KnxSceneNumber);
            Assert.Equal(2700, dw.Scenes[0].Items[1].ColorValue.ColorTemperature);
            // A successful write followed by a read leaves no scene dirty.
            Assert.False(dw.HasDirtyScene);
            Assert.All(dw.Scenes, s => Assert.False(s.IsDirty));
        }

        [Fact]
        public void WriteScenes_KnxNumberInUse_AsksAndStopsOnNo()
        {
            TestHost host = Create();
            host.Device.Scenes[1].KnxSceneNumber = 7;
            host.Device.Scenes[2].KnxSceneNumber = 7;
            // Two scenes share KNX number 7. The No answer must stop the write before anything
            // reaches the device.
            host.Indicator.Answer = MessageBoxResult.No;

            using (DeviceConnection conn = host.Connect())
                Assert.False(host.Device.WriteScenes(conn, host.Indicator, false));

            Assert.Single(host.Indicator.Messages);
            // The message uses the one-based scene name: Scenes[2] is 'Scene 3'.
            Assert.Contains("'Scene 3'", host.Indicator.Messages[0]);
            // The map record stays at its initial zero, so nothing was written.
            Assert.Equal(0, host.Element(PropertyType.PropertyTypeScene_KnxMap, 2)[0]);   // map not written
        }

        [Fact]
        public void WriteScenes_EcgOfGroup_IsLeftOutAfterOneWarning()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            // ECGs[2] is ECG 3, which belongs to group 1. It is put in two scenes, and a group
            // item goes in scene 1 next to it.
            dw.Scenes[0].Items.Add(new SceneItem { Item = dw.ECGs[2], SettingFlag = SettingFlags.Value, Value = 1 });
            dw.Scenes[1].Items.Add(new SceneItem { Item = dw.ECGs[2], SettingFlag = SettingFlags.Value, Value = 2 });
            dw.Scenes[1].Items.Add(GroupItem(host, 9));
            host.Indicator.Answer = MessageBoxResult.OK;

            using (DeviceConnection conn = host.Connect())
                Assert.True(dw.WriteScenes(conn, host.Indicator, false));

            // One warning covers both ECG items, not one per scene.
            Assert.Single(host.Indicator.Messages);
            // The first item value record is the group item of scene 1, so neither ECG item was
            // written.
            Assert.Equal(Records(new[] { GroupItem(host, 9) }, 1), Convert.ToHexString(host.Element(PropertyType.PropertyTypeScene_ItemValue, 0)));
        }

        [Fact]
        public void WriteSceneNames_ReadSceneNames_RestoresNames()
        {
            TestHost host = Create();
            host.Device.Scenes[0].Description = "Dinner";
            host.Device.Scenes[15].Description = "Cinema";

            using (DeviceConnection conn = host.Connect())
            {
                host.Device.WriteSceneNames(conn, host.Indicator);
                // Names are cleared before the read, so the names afterwards come from the device.
                host.Device.Scenes[0].Description = null;
                host.Device.Scenes[15].Description = null;
                host.Device.ReadSceneNames(conn, host.Indicator);
            }

            Assert.Equal("Dinner", host.Device.Scenes[0].Name);
            Assert.Equal("Cinema", host.Device.Scenes[15].Description);
            // A scene without a description is named "Scene" plus its one-based number.
            Assert.Equal("Scene 2", host.Device.Scenes[1].Name);
        }

        [Theory]
        [InlineData(1, false, true)]
        [InlineData(2, true, true)]
        [InlineData(3, true, false)]
        public void HasKnxSceneMap_HasNoTemplates_FollowFirmwareVersion(byte major, bool hasMap, bool noTemplates)
        {
            TestHost host = Create();
            // Only the major version byte varies. A map exists from major 2, and templates only at
            // major 3 among these cases.
            host.Gateway.Version = new byte[] { major, 0 };

            Assert.Equal(hasMap, host.Device.HasKnxSceneMap());
            Assert.Equal(noTemplates, host.Device.HasNoTemplates);
        }

        [Fact]
        public void WriteEffects_ReadEffects_RestoresModesAndSteps()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            dw.Effects[0].Steps.Add(Step(dw.Groups[0], TimeSpanEnum.Sec5));
            dw.Effects[0].Steps.Add(Step(dw.ECGs[1], TimeSpanEnum.Hour1));
            dw.Effects[3].Steps.Add(Step(dw.ECGs[0], TimeSpanEnum.Ms100));
            dw.Effects[0].Mode = 2;
            dw.Effects[3].Mode = 1;
            // Effect 3's mode of 1 is never reset, so only effect 0's mode proves the read.
            string efx0 = Records(dw.Effects[0].Steps, 0), efx3 = Records(dw.Effects[3].Steps, 3);

            using (DeviceConnection conn = host.Connect())
            {
                Assert.True(dw.WriteEffects(conn, host.Indicator, false));
                dw.Effects[0].Steps.Clear();
                dw.Effects[3].Steps.Clear();
                dw.Effects[0].Mode = 0;
                dw.ReadEffects(conn, host.Indicator, false);
            }

            Assert.Equal(efx0, Records(dw.Effects[0].Steps, 0));
            Assert.Equal(efx3, Records(dw.Effects[3].Steps, 3));
            Assert.Equal(2, dw.Effects[0].Mode);
            // Each effect step record is ten bytes.
            Assert.Equal(10, host.Element(PropertyType.PropertyTypeEFX_Step, 0).Length);
            Assert.False(dw.HasDirtyEffect);
        }

        [Fact]
        public void WriteTemplates_ReadTemplates_RestoresCommandsModesAndMembers()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            Tpl t0 = dw.Templates[0], t4 = dw.Templates[4];
            t0.Commands.Add(Command(t0, TplFunc.RGB, 18, 0));
            t0.Commands.Add(Command(t0, TplFunc.Brightness, 6, 30));
            t0.Members.Add(dw.Groups[0]);
            t0.IsOverwritable = true;
            // Template 4 gets a single command and two members, added ECG first.
            t4.Commands.Add(Command(t4, TplFunc.SwitchOff, 23, 59));
            t4.Mode = TplMode.BusControlled;
            t4.Members.Add(dw.ECGs[63]);
            t4.Members.Add(dw.Groups[15]);

            using (DeviceConnection conn = host.Connect())
            {
                Assert.True(dw.WriteTemplates(conn, host.Indicator));
                // Resetting the mode proves the read restores it from the device.
                t0.Mode = TplMode.Disabled;
                dw.ReadTemplates(conn, host.Indicator);
            }

            // the device holds the commands in time order
            Assert.Equal(new[] { TplFunc.Brightness, TplFunc.RGB }, t0.Commands.Select(c => c.CmdFunc));
            // The first restored command is the 06:30 brightness command, with the flag bits of an
            // enabled, overwritable template.
            Assert.Equal("000301020304051F1E66", Convert.ToHexString(t0.Commands[0].ToPropertyBytes(t0.Mode, t0.IsOverwritable)));
            Assert.Equal(TplMode.Enabled, t0.Mode);
            Assert.True(t0.IsOverwritable);
            Assert.Equal(TplMode.BusControlled, t4.Mode);
            Assert.False(t4.IsOverwritable);
            Assert.Equal(new ControllerItem[] { dw.Groups[0] }, t0.Members);
            // Members come back with groups before ECGs, whatever order they were added in.
            Assert.Equal(new ControllerItem[] { dw.Groups[15], dw.ECGs[63] }, t4.Members);
            // The count covers commands of all templates: 2 + 1 = 3.
            Assert.Equal(3, dw.TplCmdCount);
            Assert.False(dw.HasDirtyTemplate);

            // commands past the table's size are left out, and no record is written past it
            for (int i = 0; i < DeviceWrapper.MAX_TPL_COMMANDS; i++)
                t4.Commands.Add(Command(t4, TplFunc.SwitchOn, 1, 0));
            using (DeviceConnection conn = host.Connect())
            {
                Assert.True(dw.WriteTemplates(conn, host.Indicator));
                // The command table holds exactly MAX_TPL_COMMANDS records after the write, and
                // the write still reports success.
                Assert.Equal(DeviceWrapper.MAX_TPL_COMMANDS, conn.ReadPropertyTableSize(PropertyType.PropertyTypeColourC_Event));
            }
        }

        [Fact]
        public void WriteTemplateTestCommand_TemplateTest_WritesMembersThenCommand()
        {
            TestHost host = Create();
            Tpl t2 = host.Device.Templates[2];
            t2.Members.Add(host.Device.ECGs[0]);
            // Index 2 is the template to test; Target 0 is sent as given.
            CommandExtProp cmd = new CommandExtProp { CmdFunc = DeviceExtCommand.TemplateTest, Index = 2, Target = 0 };

            using (DeviceConnection conn = host.Connect())
                host.Device.WriteTemplateTestCommand(conn, host.Indicator, cmd);

            // The member mask of template 2 is written before the command, so the test runs on the
            // current members.
            Assert.Equal(t2.GetMemberBytes(), host.Element(PropertyType.PropertyTypeColourC_Assign, 2));
            // With ECG 0 as the only member, byte 2 of the mask is 0x01.
            Assert.Equal(0x01, host.Element(PropertyType.PropertyTypeColourC_Assign, 2)[2]);
            // The last command sent is the function byte followed by index 2 and target 0.
            Assert.Equal(new byte[] { 1, 2, 0 }, host.Gateway.Commands.Last());
        }

        [Fact]
        public void UpdateTplCmdCount_CrossingTheLimit_NotifiesTemplateCountExceeds()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            List<string> changed = new List<string>();
            dw.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Tpl t1 = dw.Templates[1];

            for (int i = 0; i < DeviceWrapper.MAX_TPL_COMMANDS; i++)
                t1.Commands.Add(Command(t1, TplFunc.SwitchOn, 1, 0));
            // Reaching MAX_TPL_COMMANDS, asserted here as 300, sets TemplateCountExceeds and
            // raises one change notification.
            Assert.Equal(300, dw.TplCmdCount);
            Assert.True(dw.TemplateCountExceeds);
            Assert.Single(changed, "TemplateCountExceeds");

            t1.Commands.RemoveAt(0);
            // A negative update larger than the count leaves it at 0. After this step the flag is
            // cleared and has been notified twice in total.
            dw.UpdateTplCmdCount(-500);
            Assert.Equal(0, dw.TplCmdCount);
            Assert.False(dw.TemplateCountExceeds);
            Assert.Equal(2, changed.Count(n => n == "TemplateCountExceeds"));
        }

        [Fact]
        public void ValidateTplFunc_ColourNotPlannedForMembers_AsksUser()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            Tpl t0 = dw.Templates[0];
            // ECGs[1] is tunable white, so colour temperature commands fit it but XY colour does
            // not.
            t0.Members.Add(dw.ECGs[1]);  // tunable white
            TplCmd xy = Command(t0, TplFunc.XY, 8, 0);
            t0.Commands.Add(xy);
            t0.Commands.Add(Command(t0, TplFunc.ColorTemperature, 9, 0));
            host.Indicator.Answer = MessageBoxResult.No;

            // The No answer to the mismatch prompt makes the check fail. Only the XY command is
            // named in the message.
            Assert.False(dw.ValidateTplFunc());
            Assert.Contains("XY colour", host.Indicator.Messages.Single());
            Assert.DoesNotContain("Colour temperature", host.Indicator.Messages.Single());

            // Group 0 plans RGB, so XY is rejected for it while RGB and brightness pass. The
            // rejection adds the second message.
            Assert.False(dw.ValidateTplFunc4Group(xy, dw.Groups[0]));           // RGB group
            Assert.True(dw.ValidateTplFunc4Group(Command(t0, TplFunc.RGB, 1, 1), dw.Groups[0]));
            Assert.True(dw.ValidateTplFunc4Group(Command(t0, TplFunc.Brightness, 1, 1), dw.Groups[0]));
            Assert.True(dw.ValidateTplFunc4Group(xy));                         // template has no group member
            Assert.Equal(2, host.Indicator.Messages.Count);
        }

        [Fact]
        public void ActiveItems_AndDirtyFlags_AreKeptPerDevice()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;

            dw.ActiveScene = dw.Scenes[2];
            dw.ActiveEffect = dw.Effects[1];
            dw.ActiveTemplate = dw.Templates[3];
            // Setting another active scene clears IsActive on the one before. The active effect
            // and template are kept separately.
            dw.ActiveScene = dw.Scenes[4];
            Assert.False(dw.Scenes[2].IsActive);
            Assert.True(dw.Scenes[4].IsActive);
            Assert.True(dw.Effects[1].IsActive);
            Assert.True(dw.Templates[3].IsActive);

            // Changing one item of each kind makes the device-wide dirty flag of that kind true.
            dw.Scenes[3].Items.Add(EcgItem(host));
            dw.Effects[2].Mode = 5;
            dw.Templates[1].Members.Add(dw.Groups[2]);
            Assert.True(dw.HasDirtyScene && dw.HasDirtyEffect && dw.HasDirtyTemplate);

            // Clearing a device-wide flag also clears IsDirty on every item of that kind.
            dw.HasDirtyScene = false;
            dw.HasDirtyEffect = false;
            dw.HasDirtyTemplate = false;
            Assert.False(dw.Scenes[3].IsDirty || dw.Effects[2].IsDirty || dw.Templates[1].IsDirty);
        }

        [Fact]
        public void Serialize_Initialize_RestoresScenesEffectsTemplatesAndDirtyFlags()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            dw.Scenes[0].Items.Add(GroupItem(host, 4));
            dw.Scenes[0].Items.Add(EcgItem(host));
            // The ampersand checks that descriptions survive XML escaping.
            dw.Scenes[0].Description = "Party & more";
            dw.Scenes[6].KnxSceneNumber = 33;
            dw.Effects[3].Steps.Add(Step(dw.ECGs[1], TimeSpanEnum.Min2));
            dw.Templates[9].Commands.Add(Command(dw.Templates[9], TplFunc.ColorTemperatureBrightness, 7, 15));
            dw.Templates[9].Members.Add(dw.ECGs[1]);
            dw.Templates[9].Mode = TplMode.Disabled;
            // Scene dirty flags are cleared before scene 6 is marked again, so the saved file
            // holds a mix of clean and dirty items to restore.
            dw.HasDirtyScene = false;            // scenes on the device, effect and template not
            dw.Scenes[6].IsDirty = true;
            XmlDocument saved = dw.Serialize();

            TestHost copy = Create(saved.OuterXml);
            XmlDocument again = copy.Device.Serialize();

            foreach (string section in new[] { "scenes", "effects", "templates" })
                Assert.Equal(saved.DocumentElement[section].OuterXml, again.DocumentElement[section].OuterXml);
            Assert.Equal(Records(dw.Scenes[0].Items, 0), Records(copy.Device.Scenes[0].Items, 0));
            Assert.Equal(Records(dw.Templates[9]), Records(copy.Device.Templates[9]));
            Assert.Equal("Party & more", copy.Device.Scenes[0].Description);
            Assert.False(copy.Device.Scenes[0].IsDirty);
            Assert.True(copy.Device.Scenes[6].IsDirty && copy.Device.Effects[3].IsDirty && copy.Device.Templates[9].IsDirty);
            Assert.True(copy.Device.HasDirtyScene && copy.Device.HasDirtyEffect && copy.Device.HasDirtyTemplate);
            // The command count is rebuilt from the loaded templates.
            Assert.Equal(1, copy.Device.TplCmdCount);
        }

        [Fact]
        public void InitWithOldXml_ReadsOldScenesAndEffects()
        {
            TestHost host = Create();
            XmlDocument doc = new XmlDocument();
            // The old layout uses capitalized elements and attributes and holds colours as hex
            // strings; only scenes and effects are in it.
            doc.LoadXml("<Dalie64Controller><Scenes><Scene index='1' Name='Old' KnxScene='9' FadeTime='3'>"
                + "<Item Type='Group' Index='0' Setting='3' Value='77' Color='0A0B0C00'/><Item Type='ECG' Index='40' Setting='1' Value='5'/>"
                + "</Scene></Scenes><Effects><Effect index='2' Mode='4'>"
                + "<Step Type='ECG' Index='1' Setting='2' Value='6' Color='0FA00000' Delay='8' FadeTime='1'/></Effect></Effects></Dalie64Controller>");

            host.Device.InitWithOldXml(doc.DocumentElement, host.Indicator);

            Scene s1 = host.Device.Scenes[1];
            Assert.Equal("Old", s1.Name);
            Assert.Equal(9, s1.KnxSceneNumber);
            // The records show each old item converted: the group item with value and colour, and
            // ECG index 40.
            Assert.Equal("01004D0A0B0C0003 0138050000000001", Records(s1.Items, 1));
            EffectStep step = host.Device.Effects[2].Steps.Single();
            Assert.Equal(4, host.Device.Effects[2].Mode);
            Assert.Equal("0211060FA00000020801", Convert.ToHexString(step.ToPropertyBytes(2)));
            // Items taken from the old file are marked dirty.
            Assert.True(s1.IsDirty && host.Device.Effects[2].IsDirty);
        }

        [Fact]
        public void SendCommand_ExtendedCommands_ReachDeviceAndAreConfirmed()
        {
            TestHost host = Create();
            using (DeviceConnection conn = host.Connect())
            {
                Assert.True(host.Device.SendCommand(new CommandExtProp { CmdFunc = DeviceExtCommand.TemplateTest, Index = 3, Target = 1 }, conn));
                // After the template test the device answers, and a first reply byte of 0 is the
                // success that WaitForExtAnswer returns.
                Assert.True(host.Device.WaitForExtAnswer(conn, 5, null, out byte[] reply, null));
                Assert.Equal(0, reply[0]);
                Assert.True(host.Device.SendCommand(new MemoryBankCmd { CmdFunc = DeviceExtCommand.MemoryBank, Bank = 1, Param = 2 }, conn));
                Assert.True(host.Device.SendCommand(new CalibrationCmd { CmdFunc = DeviceExtCommand.SaveCalibration, Index = 4 }, conn));
                // A command with NoCommand, or a command type that does not match its function,
                // returns false. Only the three accepted commands reach the gateway.
                Assert.False(host.Device.SendCommand(new MemoryBankCmd { CmdFunc = DeviceExtCommand.NoCommand }, conn));
                Assert.False(host.Device.SendCommand(new CalibrationCmd { CmdFunc = DeviceExtCommand.MemoryBank }, conn));
            }
            // Each sent command is the function byte followed by two parameter bytes.
            Assert.Equal(new[] { "010301", "020102", "030400" }, host.Gateway.Commands.Select(Convert.ToHexString));
        }
        #endregion

        #region Rules
        [Fact]
        public void SceneItemRecord_NumbersEcgsAfterGroupsAndCarriesColourOfItsKind()
        {
            TestHost host = Create();
            SceneItem ecg = EcgItem(host);
            ecg.SettingFlag = SettingFlags.Color;
            // A setting of 0x0B with a red value set still gives NoColor for an ECG, so the colour
            // bytes are written as zero.
            SceneItem noColour = new SceneItem { Item = host.Device.ECGs[0], SettingFlag = (SettingFlags)0x0B, Value = 3, ColorValue = { Red = 9 } };

            Assert.Equal("07110A0A8C000002", Convert.ToHexString(ecg.ToPropertyBytes(7)));
            // Group 0 is record 0 with value 200 (0xC8) and its RGB bytes.
            Assert.Equal("0000C80102030003", Convert.ToHexString(GroupItem(host, 1).ToPropertyBytes(0)));
            Assert.Equal(ColorValueType.NoColor, noColour.ActiveColorType);
            Assert.Equal("0010030000000003", Convert.ToHexString(noColour.ToPropertyBytes(0)));
        }

        [Fact]
        public void TplCmdRecord_TimeOfDayLeavesFlagBitsToTheTemplate()
        {
            TestHost host = Create();
            Tpl t5 = host.Device.Templates[5];
            // The hour byte is given as read from the device: 0xE0 | 21 = 0xF5. Only the low bits
            // become CmdHour, so 21 remains.
            TplCmd cmd = new TplCmd(t5, TplFunc.RGBW).setValue(new byte[] { 9, 8, 7, 6 }).setFadeTime(2).setWeekdays(0x60)
                .setDayTime(45, 0xE0 | 21);      // byte 9 as read: mode 3, overwritable, hour 21

            Assert.Equal(21, cmd.CmdHour);
            Assert.Equal(45, cmd.CmdMinute);
            // A disabled, non-overwritable template adds no flag bits, so the last byte is just
            // the hour, 0x15 = 21.
            Assert.Equal("05080908070602602D15", Convert.ToHexString(cmd.ToPropertyBytes(TplMode.Disabled, false)));
            // Enabled with overwritable adds 0x20 and 0x40 to the hour; bus-controlled adds 0x80.
            Assert.Equal(0x20 | 0x40 | 21, cmd.ToPropertyBytes(TplMode.Enabled, true)[9]);
            Assert.Equal(0x80 | 21, cmd.ToPropertyBytes(TplMode.BusControlled, false)[9]);
        }

        [Fact]
        public void TemplateMembers_MaskRoundTripsGroupsAndEcgs()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            Tpl t = dw.Templates[7];
            t.Members.Add(dw.Groups[15]);
            t.Members.Add(dw.ECGs[0]);
            t.Members.Add(dw.ECGs[63]);
            byte[] table = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeColourC_Assign)];
            // Each template's mask is ten bytes, so template 7 sits at offset 70 in the full
            // assign table.
            Array.Copy(t.GetMemberBytes(), 0, table, 7 * 10, 10);

            Assert.Equal("00800100000000000080", Convert.ToHexString(t.GetMemberBytes()));
            // Decoding record 7 of the table into another template must give the same members in
            // the same order.
            dw.Templates[8].SetMembers(table, 7);
            Assert.Equal(t.Members, dw.Templates[8].Members);
        }

        [Fact]
        public void WriteScenes_KnxMap_FillsMissingNumbersAndReportsEachRepeat()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            // Scene 0 has 0 and scene 1 has 65, which the map does not keep. Scenes 2..4 all use
            // 40.
            dw.Scenes[0].KnxSceneNumber = 0;
            dw.Scenes[1].KnxSceneNumber = 65;
            dw.Scenes[2].KnxSceneNumber = 40;
            dw.Scenes[3].KnxSceneNumber = 40;
            dw.Scenes[4].KnxSceneNumber = 40;

            using (DeviceConnection conn = host.Connect())
                Assert.True(dw.WriteScenes(conn, host.Indicator, false));

            Assert.Equal(2, host.Indicator.Messages.Count);
            // Scenes 0 and 1 get numbers 1 and 2, the repeated 40s stay, and scene 5 keeps its own
            // number 6. The write raises two messages in all and still succeeds.
            Assert.Equal(new byte[] { 1, 2, 40, 40, 40, 6 }, Enumerable.Range(0, 6).Select(i => host.Element(PropertyType.PropertyTypeScene_KnxMap, i)[0]));
            // The replaced number is also stored back on the scene.
            Assert.Equal(2, dw.Scenes[1].KnxSceneNumber);
        }

        [Fact]
        public void Initialize_OnRunningDevice_KeepsSavedCleanItemsClean()
        {
            TestHost host = Create();
            DeviceWrapper dw = host.Device;
            dw.Scenes[2].Items.Add(GroupItem(host, 3));
            dw.Templates[2].Commands.Add(Command(dw.Templates[2], TplFunc.SwitchOn, 5, 5));
            dw.HasDirtyScene = false;
            dw.HasDirtyTemplate = false;
            XmlDocument saved = dw.Serialize();

            // Initializing from the device's own saved XML must not duplicate items or commands,
            // and must not mark clean items dirty.
            dw.Initialize(saved.DocumentElement, host.Indicator, "e64pro");

            Assert.False(dw.HasDirtyScene);
            Assert.False(dw.HasDirtyTemplate);
            Assert.Single(dw.Scenes[2].Items);
            Assert.Equal(1, dw.TplCmdCount);
        }

        [Fact]
        public void TemplateMode_FollowsEtsParameterAlsoOverStoredMode()
        {
            // TPL_2_Mode belongs to Templates[1]. A value of 0 gives Disabled without marking the
            // template dirty.
            TestHost host = TestHost.Create(4, null, ("TPL_2_Mode", 0));
            Tpl t1 = host.Device.Templates[1];
            Assert.Equal(TplMode.Disabled, t1.Mode);
            Assert.False(t1.IsDirty);

            // Changing the ETS mode to 2 makes the template BusControlled and marks it dirty.
            host.Parameter("TPL_2_Mode").Value = 2;
            Assert.Equal(TplMode.BusControlled, t1.Mode);
            Assert.True(t1.IsDirty);

            XmlDocument saved = host.Device.Serialize();
            // The saved mode is edited to 1, yet the ETS value of 2 wins when the file is loaded.
            TestHost copy = TestHost.Create(4, saved.OuterXml.Replace("mode=\"2\"", "mode=\"1\""), ("TPL_2_Mode", 2));
            Assert.Equal(TplMode.BusControlled, copy.Device.Templates[1].Mode);
        }
        #endregion
    }
}
