using Knx.Ets.Sdk.Project;
using ColorValueType = WpfColorPicker.Base.ColorValueType;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Common base of the planned channels (ECG) and groups: index, name and the ETS parameters
    /// that plan them.
    /// </summary>
    public abstract class ControllerItem : CommonViewModel
    {
        /// <summary>
        /// Attribute holding an element's index in the XML sections
        /// </summary>
        public static readonly string XML_ATTR_INDEX = "index";

        /// <summary>
        /// Commissioning state of a planned item. Items at or above Unassigned hold an active link
        /// on the device; free slots are at most Unplaced.
        /// </summary>
        public enum CommissioningFlag
        {
            NotPresent,
            NotAssigned,
            Backup,
            Unplaced,
            Ignored,
            Unassigned,
            PlanUnassign,
            PlanAssign,
            PlanExchange,
            Assigned
        }

        /// <summary>
        /// The device the item belongs to
        /// </summary>
        protected readonly DeviceWrapper mDevice;

        /// <summary>
        /// The item's ETS parameters by normalised name
        /// </summary>
        private readonly EtsInputController.ParameterTable mParameters;

        private string mDescription;

        protected ControllerItem(DeviceWrapper theDevice, int theIndex)
        {
            mDevice = theDevice;
            Index = theIndex;
            mParameters = new EtsInputController.ParameterTable(EtsParameter_ValueChanged);
        }

        /// <summary>
        /// Gets the 0-based index of the item
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// Gets the 1-based number shown to the user
        /// </summary>
        public int Number => Index + 1;

        /// <summary>
        /// Gets or sets the name of the item
        /// </summary>
        public virtual string Description
        {
            get => mDescription;
            set
            {
                if (value != mDescription)
                {
                    mDescription = value;
                    NotifyPropertyChanged(nameof(Description));
                }
            }
        }

        /// <summary>
        /// Gets the colour kind planned for the item; None means no colour setting
        /// </summary>
        public abstract ColorValueType DefaultColorType { get; }

        /// <summary>
        /// Takes an ETS parameter of the item (normalised name) and follows its changes; an active
        /// parameter that is new (or the same object) is applied.
        /// </summary>
        /// <returns>the parameter stored under that name</returns>
        public ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter, DeviceWrapper theDevice)
        {
            if (theParameter == null || string.IsNullOrEmpty(theName))
                return null;
            ParameterInstanceRef localParam = mParameters.Add(theName, theParameter);
            if (localParam == theParameter && theParameter.IsActive && theParameter.Value != null)
                ApplyParameter(theName, theParameter.Value);
            return localParam;
        }

        public override void Dispose()
        {
            mParameters.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Takes the value of one ETS parameter into the item
        /// </summary>
        protected abstract void ApplyParameter(string theName, object theValue);

        /// <summary>
        /// Takes the values of all active ETS parameters into the item again
        /// </summary>
        protected void ApplyParameters()
        {
            foreach (string name in mParameters.Names)
            {
                ParameterInstanceRef localParam = mParameters[name];
                if (localParam.IsActive && localParam.Value != null)
                    ApplyParameter(name, localParam.Value);
            }
        }

        /// <summary>
        /// Gets whether the item is planned through the named ETS parameter
        /// </summary>
        protected bool HasParameter(string theName) => mParameters[theName] != null;

        private bool EtsParameter_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (e.Parameter.Value != null)
                ApplyParameter(Utils.ExtractParamName(e.Parameter), e.Parameter.Value);
            return true;
        }
    }
}
