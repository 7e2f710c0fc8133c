// Stand-in for the engineering tool's plug-in API (Knx.Ets.Sdk): what the host hands a plug-in for one device.
// Only the members the plug-in calls; the real API comes with the host program.
using System.Windows;
using Knx.Ets.Sdk.Project;

namespace Knx.Ets.Sdk
{
    /// <summary>
    /// The host's view, used for modal message boxes
    /// </summary>
    public interface IHostView
    {
        MessageBoxResult ShowMessageBox(string theText, string theCaption, MessageBoxButton theButtons, MessageBoxImage theImage);
    }

    /// <summary>
    /// The context a plug-in is loaded in
    /// </summary>
    public class PluginContext
    {
        public PluginContext(EtsProject theProject, DeviceInstance theDevice, IHostView theView)
        {
            Project = theProject;
            Device = theDevice;
            View = theView;
        }

        public EtsProject Project { get; }

        public DeviceInstance Device { get; }

        public IHostView View { get; }
    }
}
