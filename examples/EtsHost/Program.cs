/*
 * Runs a DALI gateway's DeviceWrapper from the command line, with a GatewayStandIn sized by
 * --ecgs. Option pairs are removed from the argument list first, and the remaining arguments run
 * as operations in order. Before the ChannelManager reads them, a DeviceInstance is filled with
 * fixed ETS parameters. Each operation gets a new connection, and ConsoleView acts as both view
 * and progress indicator, so no prompt waits for input. Exit code 0 means every operation ran; 2
 * means an unknown operation stopped the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;
using Dalie64.DcaApp;
using Knx.Ets.Sdk;
using Knx.Ets.Sdk.Project;
using Stubs.Device;

namespace EtsHost
{
    /// <summary>
    /// Console view and progress indicator: prints what it is shown and answers message boxes with the
    /// --answer option (yes: Yes/OK, no: No/Cancel)
    /// </summary>
    internal sealed class ConsoleView : IHostView, IProgressIndicator
    {
        /// <summary>
        /// True unless --answer is "no"; it only matters for boxes with more than an OK button.
        /// </summary>
        private readonly bool mYes;

        public ConsoleView(bool isYes)
        {
            mYes = isYes;
        }

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            // An OK-only box always answers OK. With yes, OKCancel answers OK and YesNo or
            // YesNoCancel answer Yes. With no, YesNo answers No and every other choice (OKCancel,
            // YesNoCancel) answers Cancel.
            MessageBoxResult answer = buttons == MessageBoxButton.OK ? MessageBoxResult.OK :
                                      mYes ? (buttons == MessageBoxButton.OKCancel ? MessageBoxResult.OK : MessageBoxResult.Yes) :
                                      buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
            // Trailing whitespace and line breaks are trimmed so each box prints as one line
            // together with its answer.
            Console.WriteLine($"[{caption}] {text.TrimEnd()} -> {answer}");
            return answer;
        }

        public void ShowProgress(int percent, string text)
        {
            // Percent-only updates print nothing; the percent is right-aligned in three
            // characters, so "  7% ..." lines up with "100% ...".
            if (text != null)
                Console.WriteLine($"  {percent,3}% {text}");
        }

        public void LogMessage(string text) => Console.WriteLine("  log: " + text);
    }

    /// <summary>
    /// Does the host's part for one gateway with a device stand-in, then runs the operations named on the
    /// command line in order. Usage: EtsHost [--ecgs N] [--answer yes|no] [--lang FILE] [--stored FILE] OPERATION...
    /// where an operation is NAME or NAME:ARG[:ARG].
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Copied so Option can remove consumed option pairs; whatever is left afterwards is
            // the operation list, so all options must be read before the loop below.
            List<string> ops = new List<string>(args);
            // Defaults to 4; a value that is not a number makes int.Parse throw before anything
            // runs.
            int ecgs = int.Parse(Option(ops, "--ecgs", "4"));
            // Any value other than "no", including a missing option, answers yes.
            ConsoleView ui = new ConsoleView(Option(ops, "--answer", "yes") != "no");
            string lang = Option(ops, "--lang", null);
            if (lang != null)
                Localization.XmlLangDictionary.Load(lang);
            string stored = Option(ops, "--stored", null);

            // The --stored file's text becomes PluginData, which the ChannelManager constructor
            // parses as XML to initialise the device.
            DeviceInstance device = new DeviceInstance("DALI Gateway", "1.1.10", new GatewayStandIn(ecgs)) { PluginData = stored != null ? System.IO.File.ReadAllText(stored) : null };
            // Parameters must exist before the ChannelManager is built, because its constructor
            // routes each one once. "ECG_1_Group" splits into ECG, 1 and Group and goes to ECG
            // channel 1, while "NumECGs" has no channel number and stays a device parameter.
            foreach (var (name, value) in new (string, object)[] {
                ("NumECGs", 64), ("NumMDs", 16), ("EnablePushButtons", 1), ("DisableGenericInputs", 0),
                ("Group_1_Description", "Hall"), ("ECG_1_Description", "Hall left"), ("ECG_2_Description", "Hall right"),
                ("ECG_1_Type", 6), ("ECG_1_Group", 1), ("ECG_2_Type", 6), ("ECG_2_Group", 1),
                ("MD_1_Description", "Corridor"), ("MD_1_Sensors", 3), ("MD_1_NumPresence", 2), ("MD_1_NumBrightness", 1),
                ("PB_1_Description", "Entrance"), ("GI_1_NumInstances", 2), ("TPL_1_Mode", 1) })
                device.Parameters.Add(new ParameterInstanceRef(name, value));
            // Every push button slot gets a button and instance count, which InitProperties in the
            // ChannelManager constructor uses to size its slots.
            for (int i = 1; i <= BtnInput.MAX_BTN_COUNT; i++)
            {
                device.Parameters.Add(new ParameterInstanceRef($"PB_{i}_NumButtons", 2));
                device.Parameters.Add(new ParameterInstanceRef($"PB_{i}_NumInstances", 1));
            }
            ChannelManager manager = new ChannelManager(new PluginContext(new EtsProject("Demo"), device, ui), ui);
            DeviceWrapper d = manager.Device;

            // The using block disposes the connection after each operation, also when one throws
            // or returns 2.
            foreach (string op in ops)
            {
                // a[0] is the operation name, a[1] and a[2] its arguments; further parts are
                // ignored.
                string[] a = op.Split(':');
                Console.WriteLine("> " + op);
                using (DeviceConnection c = manager.GetConnection(d.ObjIndex, true))
                {
                    switch (a[0])
                    {
                        // ECG channels and groups
                        case "upload": d.Upload(c, ui); break;
                        // "sync" alone passes 0; "sync:3" passes 3.
                        case "sync": d.Synchronize(c, ui, a.Length > 1 ? int.Parse(a[1]) : 0); break;
                        case "sync-keep": d.Synchronize(c, ui, 0, true); break;
                        case "sync-master": d.Synchronize(c, ui, 0, false, true); break;
                        // The first argument is a 1-based channel number and the second a device
                        // ECG index used as is. Thus "assign:1:5" links ECGs[0] to DevECGs[5].
                        case "assign": d.AssignEcg(d.ECGs[int.Parse(a[1]) - 1], d.DevECGs[int.Parse(a[2])]); break;
                        case "unassign": d.UnassignEcg(d.ECGs[int.Parse(a[1]) - 1]); break;
                        case "commission": d.Commissioning(c, ui); break;
                        case "write-static": d.WriteEcgStaticData(c, ui); break;
                        case "write-ecg-props": d.WriteEcgPropTable(c, ui); break;
                        case "read-ecg-names": d.ReadEcgNames(c, ui); break;
                        case "write-ecg-names": d.WriteEcgNames(c, ui); break;
                        case "read-group-names": d.ReadGroupNames(c, ui); break;
                        case "write-group-names": d.WriteGroupNames(c, ui); break;
                        case "status": d.UpdateStatusData(c, ui); break;
                        case "report": d.LoadReportData(c, ui); break;
                        case "easy-replace": d.EasyReplace(ui); break;
                        case "validate": Console.WriteLine(d.ValidateGroupEcgTypes()); break;
                        case "restore": d.Restore(ui); break;
                        // inputs
                        case "param": device.Parameters.First(p => p.Name == a[1]).Value = int.TryParse(a[2], out int v) ? v : a[2]; break;
                        case "input-commission": d.InputCommissioning(c, ui); break;
                        case "read-inputs": d.ReadInputProperties(c, ui); break;
                        case "input-status": d.ReadInputStatus(c, ui); break;
                        case "write-input-table": d.WriteInputPropTable(c, ui); break;
                        case "write-instances": d.WriteInstancePropTable(c, ui); break;
                        case "write-gtins": d.WriteGTINPropTable(c, ui); break;
                        case "write-const-light": d.WriteConstLightTable(c, ui); break;
                        case "read-input-names": d.ReadInputNames(c, ui); break;
                        case "write-input-names": d.WriteInputNames(c, ui); break;
                        // scenes, effects, templates
                        case "write-scenes": d.WriteScenes(c, ui); break;
                        case "read-scenes": d.ReadScenes(c, ui); break;
                        case "write-scene-names": d.WriteSceneNames(c, ui); break;
                        case "read-scene-names": d.ReadSceneNames(c, ui); break;
                        case "write-effects": d.WriteEffects(c, ui); break;
                        case "read-effects": d.ReadEffects(c, ui); break;
                        case "write-templates": d.WriteTemplates(c, ui); break;
                        case "read-templates": d.ReadTemplates(c, ui); break;
                        // Target 0 makes this a template test of the template index given in a[1].
                        case "test-template": d.WriteTemplateTestCommand(c, ui, new CommandExtProp { CmdFunc = DeviceExtCommand.TemplateTest, Index = byte.Parse(a[1]), Target = 0 }); break;
                        // The && skips the wait when sending fails; a failed send or a missing
                        // answer both print "not confirmed".
                        case "memory-bank": Console.WriteLine(d.SendCommand(new MemoryBankCmd { CmdFunc = DeviceExtCommand.MemoryBank, Bank = byte.Parse(a[1]), Param = byte.Parse(a[2]) }, c) && d.WaitForExtAnswer(c, 10, ui, out _, null) ? "  confirmed" : "  not confirmed"); break;
                        case "calibrate": Console.WriteLine(d.SendCommand(new CalibrationCmd { CmdFunc = DeviceExtCommand.SaveCalibration, Index = byte.Parse(a[1]), Param = byte.Parse(a[2]) }, c) && d.WaitForExtAnswer(c, 10, ui, out _, null) ? "  confirmed" : "  not confirmed"); break;
                        case "validate-templates": Console.WriteLine(d.ValidateTplFunc()); break;
                        // configuration
                        case "save": d.Serialize().Save(a[1]); break;
                        case "load": Load(d, a[1], ui); break;
                        case "export-diag": d.SerializeDiag().Save(a[1]); break;
                        // Prints the XML just stored, so it can be saved and passed back with
                        // --stored.
                        case "persist": d.PersistData(); Console.WriteLine(device.PluginData); break;
                        case "list": List(d); break;
                        // Operations before this one have already run; the rest are skipped.
                        default: Console.WriteLine("unknown operation " + a[0]); return 2;
                    }
                }
            }
            return 0;
        }

        private static void Load(DeviceWrapper d, string file, IProgressIndicator ui)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            // A "Dalie64Controller" root selects the older format. Any other root goes to
            // Initialize with its type attribute, or an empty string when the attribute is absent.
            if (doc.DocumentElement.Name == "Dalie64Controller")
                d.InitWithOldXml(doc.DocumentElement, ui);
            else
                d.Initialize(doc.DocumentElement, ui, doc.DocumentElement.GetAttribute("type"));
        }

        private static void List(DeviceWrapper d)
        {
            // Prints only named groups, device ECGs whose group is not missing, channels that are
            // linked or not NotPresent, and finally the device ECGs no channel uses.
            foreach (Group g in d.Groups.Where(g => !string.IsNullOrEmpty(g.Description)))
                Console.WriteLine($"  group {g.Number} '{g.Description}'");
            foreach (DevECG e in d.DevECGs.Where(e => e.GroupIndex != Group.GROUP_MISSING))
                Console.WriteLine($"  device ECG {e.Index}: type {e.Type}, subtype {e.SubType}, group {e.GroupIndex}, ETS channel {e.EtsIndex}");
            foreach (ECG e in d.ECGs.Where(e => e.DeviceEcg != null || e.StateFlag != ControllerItem.CommissioningFlag.NotPresent))
                Console.WriteLine($"  ECG {e.Number} '{e.Description}': {e.StateFlag}, device ECG {e.DeviceEcg?.Index}");
            Console.WriteLine($"  free device ECGs: {string.Join(", ", d.UnassignedDeviceECGs.Select(e => e.Index))}");
        }

        private static string Option(List<string> args, string name, string defaultValue)
        {
            // Only the first occurrence counts. If the name is absent or is the last argument, the
            // default comes back and the list is unchanged; a trailing flag then stays and runs as
            // an unknown operation.
            int i = args.IndexOf(name);
            if (i < 0 || i + 1 >= args.Count)
                return defaultValue;
            string value = args[i + 1];
            // Both the name and its value go, so "--ecgs 8 upload" leaves just "upload".
            args.RemoveRange(i, 2);
            return value;
        }
    }
}
