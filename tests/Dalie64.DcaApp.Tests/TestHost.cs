using System;
using System.Collections.Generic;
using System.Windows;
using Dalie64.DcaApp;
using Knx.Ets.Sdk;
using Knx.Ets.Sdk.Project;
using Stubs.Device;

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// Progress indicator and host view that record what they are shown and answer with Answer
    /// </summary>
    internal sealed class RecordingIndicator : IProgressIndicator, IHostView
    {
        public MessageBoxResult Answer { get; set; } = MessageBoxResult.Yes;
        public List<string> Messages { get; } = new List<string>();
        public List<string> Progress { get; } = new List<string>();
        public List<string> Log { get; } = new List<string>();

        public void ShowProgress(int percent, string text) => Progress.Add(percent + " " + text);

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            Messages.Add(text);
            return Answer;
        }

        public void LogMessage(string text) => Log.Add(text);
    }

    /// <summary>
    /// The host's part for one device: project, device with its parameters, device stand-in and plug-in
    /// </summary>
    internal sealed class TestHost
    {
        public GatewayStandIn Gateway { get; private set; }
        public DeviceInstance BaseDevice { get; private set; }
        public ChannelManager Manager { get; private set; }
        public RecordingIndicator Indicator { get; private set; }

        public DeviceWrapper Device => Manager.Device;

        /// <summary>
        /// Creates the plug-in for a device whose line has ecgsFound ECGs, with the given ETS parameters
        /// (name, value) and the stored data blob
        /// </summary>
        public static TestHost Create(int ecgsFound = 4, string blob = null, params (string Name, object Value)[] parameters)
        {
            TestHost host = new TestHost { Gateway = new GatewayStandIn(ecgsFound), Indicator = new RecordingIndicator() };
            host.BaseDevice = new DeviceInstance("Gateway", "1.1.10", host.Gateway) { PluginData = blob };
            foreach (var p in parameters)
                host.BaseDevice.Parameters.Add(new ParameterInstanceRef(p.Name, p.Value));
            host.Manager = new ChannelManager(new PluginContext(new EtsProject("Test"), host.BaseDevice, host.Indicator), host.Indicator);
            return host;
        }

        public DeviceConnection Connect() => Manager.GetConnection(Device.ObjIndex, true);

        public ParameterInstanceRef Parameter(string name) => BaseDevice.Parameters.Find(p => p.Name == name);

        /// <summary>
        /// One entry (0-based) of a table of the device
        /// </summary>
        public byte[] Element(DeviceConnection.PropertyType type, int index) => Gateway.Element((int)type, index);

        /// <summary>
        /// Sets the first bytes of one entry of a table of the device
        /// </summary>
        public void SetRecord(DeviceConnection.PropertyType type, int index, params byte[] bytes) => Array.Copy(bytes, Element(type, index), bytes.Length);
    }
}
