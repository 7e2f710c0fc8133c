// Stand-in for the engineering tool's project API (Knx.Ets.Sdk.Project): the project and one device in it.
// Only the members the plug-in calls; the real API comes with the host program.
using System.Collections.Generic;
using Knx.Ets.Sdk.Communication;

namespace Knx.Ets.Sdk.Project
{
    /// <summary>
    /// The open project
    /// </summary>
    public class EtsProject
    {
        public EtsProject(string theName)
        {
            Name = theName;
        }

        public string Name { get; }
    }

    /// <summary>
    /// A device of the project: its address, parameters, the plug-in's stored data and its bus access
    /// </summary>
    public class DeviceInstance
    {
        public DeviceInstance(string theName, string theIndividualAddress, IPropertyAccess theBus)
        {
            Name = theName;
            IndividualAddressString = theIndividualAddress;
            Bus = theBus;
        }

        public string Name { get; }

        public string IndividualAddressString { get; }

        public List<ParameterInstanceRef> Parameters { get; } = new List<ParameterInstanceRef>();

        /// <summary>
        /// The plug-in's data stored in the project, or null
        /// </summary>
        public string PluginData { get; set; }

        public IPropertyAccess Bus { get; }
    }
}
