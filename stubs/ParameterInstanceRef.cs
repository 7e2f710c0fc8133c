// Stand-in for the engineering tool's project API (Knx.Ets.Sdk.Project): one parameter of a device in the project.
// Only the members the plug-in calls; the real API comes with the host program.
using System;

namespace Knx.Ets.Sdk.Project
{
    /// <summary>
    /// Handler of a parameter value change; returns true when handled.
    /// </summary>
    public delegate bool ValueChangedEventHandler(object sender, ValueChangedEventArgs e);

    /// <summary>
    /// Event data of a parameter value change
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(ParameterInstanceRef theParameter)
        {
            Parameter = theParameter;
        }

        public ParameterInstanceRef Parameter { get; }
    }

    /// <summary>
    /// A named parameter of a device with its current value
    /// </summary>
    public class ParameterInstanceRef
    {
        private object mValue;

        public ParameterInstanceRef(string theName, object theValue, bool isActive = true)
        {
            Name = theName;
            mValue = theValue;
            IsActive = isActive;
        }

        public string Name { get; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets the value; a changed value raises ValueChanged
        /// </summary>
        public object Value
        {
            get { return mValue; }
            set
            {
                if (!Equals(value, mValue))
                {
                    mValue = value;
                    ValueChanged?.Invoke(this, new ValueChangedEventArgs(this));
                }
            }
        }

        public event ValueChangedEventHandler ValueChanged;
    }
}
