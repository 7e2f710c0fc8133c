using System;
using System.Collections.Generic;
using System.Xml;
using Knx.Ets.Sdk;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Created by the host for one device: hands the device's ETS parameters to its DeviceWrapper, loads and
    /// stores the plug-in's data in the project and opens connections to the device.
    /// </summary>
    public class ChannelManager
    {
        private readonly Dictionary<string, ParameterInstanceRef> mDeviceParameters = new Dictionary<string, ParameterInstanceRef>();
        private long mNumOfEcgs = DevECG.MAX_ECG_COUNT;
        private long mNumOfMds = MdInput.MAX_MD_COUNT;
        private Firmware mFirmware;

        public ChannelManager(PluginContext theContext, IProgressIndicator theIndicator)
        {
            Context = theContext;
            Device = new DeviceWrapper(this);
            foreach (ParameterInstanceRef p in BaseDevice.Parameters)
                AddParameter(p);

            if (!string.IsNullOrEmpty(BaseDevice.PluginData))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(BaseDevice.PluginData);
                Device.Initialize(doc.DocumentElement, theIndicator, doc.DocumentElement.GetAttribute("type"));
            }
            // the push buttons size their slots from the ETS parameters and follow their changes from here on
            foreach (BtnInput item in Device.PBs)
                item.InitProperties();
            Device.IsInitialized = true;
        }

        public PluginContext Context { get; }

        public DeviceInstance BaseDevice => Context.Device;

        public string DeviceName => Context.Device.Name;

        /// <summary>
        /// The view model of the device
        /// </summary>
        public DeviceWrapper Device { get; }

        public long NumOfEcgs => mDeviceParameters.TryGetValue(ETSParameters.PARAM_NUM_ECGS, out ParameterInstanceRef p) ? Convert.ToInt64(p.Value) : mNumOfEcgs;

        public long NumOfMotionDetectors => mDeviceParameters.TryGetValue(ETSParameters.PARAM_NUM_MDS, out ParameterInstanceRef p) ? Convert.ToInt64(p.Value) : mNumOfMds;

        public bool EnablePushButtons => mDeviceParameters.TryGetValue(ETSParameters.PARAM_ENABLE_PBS, out ParameterInstanceRef p) && Convert.ToInt32(p.Value) != 0;

        public bool DisableGenericInputs => mDeviceParameters.TryGetValue(ETSParameters.PARAM_DISABLE_GIS, out ParameterInstanceRef p) && Convert.ToInt32(p.Value) != 0;

        /// <summary>
        /// Sets the number of ECG channels, in the ETS parameter where the device has one
        /// </summary>
        public void SetNumOfEcg(long n)
        {
            mNumOfEcgs = n;
            if (mDeviceParameters.TryGetValue(ETSParameters.PARAM_NUM_ECGS, out ParameterInstanceRef p))
                p.Value = (int)n;
        }

        public void SetNumOfMd(long n)
        {
            mNumOfMds = n;
            if (mDeviceParameters.TryGetValue(ETSParameters.PARAM_NUM_MDS, out ParameterInstanceRef p))
                p.Value = (int)n;
        }

        /// <summary>
        /// Opens a connection to the device's application object
        /// </summary>
        public DeviceConnection GetConnection(int objIndex, bool exclusive)
        {
            return new DeviceConnection(BaseDevice.Bus, objIndex);
        }

        /// <summary>
        /// Gets the device's firmware, read once over the given connection or a new one
        /// </summary>
        public Firmware GetFirmware(DeviceConnection connection)
        {
            if (mFirmware == null || !mFirmware.IsValid)
            {
                if (connection != null)
                    mFirmware = new Firmware(connection.ReadVersion());
                else
                    using (DeviceConnection _connection = GetConnection(Device.ObjIndex, true))
                        mFirmware = new Firmware(_connection.ReadVersion());
            }
            return mFirmware;
        }

        /// <summary>
        /// Stores the device's configuration in the project
        /// </summary>
        public void PersistData(int objIndex, bool isForExport)
        {
            BaseDevice.PluginData = Device.Serialize(isForExport).OuterXml;
        }

        // PREFIX_n_Name goes to channel n of its kind; names without a channel number are device parameters
        private void AddParameter(ParameterInstanceRef p)
        {
            string[] parts = p.Name.Split('_', 3);
            if (parts.Length < 3 || !int.TryParse(parts[1], out int n))
            {
                mDeviceParameters[p.Name] = p;
                return;
            }
            switch (parts[0])
            {
                case ETSParameters.PREFIX_GROUP: Device.AddGroupParameter(n, parts[2], p); break;
                case ETSParameters.PREFIX_ECG: Device.AddEcgParameter(n, parts[2], p); break;
                case ETSParameters.PREFIX_MD: Device.AddMdParameter(n, parts[2], p); break;
                case ETSParameters.PREFIX_PB: Device.AddPbParameter(n, parts[2], p); break;
                case ETSParameters.PREFIX_GI: Device.AddGiParameter(n, parts[2], p); break;
                case ETSParameters.PREFIX_TPL:
                    if (parts[2] == ETSParameters.NORM_PARAM_TPL_MODE)
                        Device.AddTemplateParameter(n, p);
                    break;
            }
        }
    }
}
