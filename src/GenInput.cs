using System;
using System.Xml;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Input controller of a generic input: one slot per instance
    /// </summary>
    public class GenInput : EtsInputController
    {
        /// <summary>
        /// Number of generic inputs
        /// </summary>
        public static readonly ushort MAX_GI_COUNT = 16;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public GenInput(DeviceWrapper theParent, int theIndex) : base(theParent, theIndex)
        {
        }

        public override int Type { get { return ETS_INPUT_GI; } }

        /// <summary>
        /// Number of instances; the slot list follows it at its end
        /// </summary>
        public override int NumberOfInstances
        {
            get { return base.NumberOfInstances; }
            set
            {
                if (value >= 0 && value != base.NumberOfInstances)
                {
                    base.NumberOfInstances = value;
                    AdjustItems();
                }
            }
        }

        public override void Init()
        {
            base.Init();
            base.NumberOfInstances = 0;
        }

        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement element = base.ToXml(theDevice, doc);
            element.AppendChild(ItemsToXml(theDevice, doc));
            return element;
        }

        /// <summary>
        /// The slots are sized from the ETS parameters, then filled from the element.
        /// </summary>
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            InitProperties();
            base.InitWithXml(theDevice, theElement);
            ItemsFromXml(theDevice, theElement);
        }

        protected override void ApplyParameter(string theName, object theValue)
        {
            if (theName.Equals(ETSParameters.NORM_PARAM_GI_NUMINST))
                NumberOfInstances = Convert.ToInt32(theValue);
            else
                base.ApplyParameter(theName, theValue);
        }

        /// <summary>
        /// Grows or shrinks the slot list at its end; dropped slots release their device link.
        /// </summary>
        private void AdjustItems()
        {
            while (mItems.Count < NumberOfInstances)
                mItems.Add(new EtsInstance(this, mItems.Count, DevInputInstance.InstanceEnumType.Normal));
            while (mItems.Count > NumberOfInstances)
            {
                (mItems[mItems.Count - 1] as EtsInstance)?.LinkedItem?.Unlink();
                mItems.RemoveAt(mItems.Count - 1);
            }
        }
    }
}
