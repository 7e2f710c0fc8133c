/*
 * Manages a pushbutton input whose channel count (the "fold", up to MAX_BTN_FOLD) and instance
 * count together fix how many input items mItems holds: instances × buttons × 2. The counts come
 * from ETS parameters (AddParameter, InitProperties, parameter-change events), from a packed byte
 * (SetCodedInstanceCount) or from saved XML (InitWithXml). The count setters and the packed-byte
 * path resize mItems through AdjustInstanceCount, while InitWithXml sizes it directly.
 * AdjustInstanceCount acts only after InitProperties has set mInitialized, and compares the
 * current counts with the mOld* fields to decide whether items are re-sorted or just appended and
 * trimmed. ToXml and InitWithXml store and restore both counts as the "fold" and "noi" attributes
 * plus one child per item, and the XML and packed-byte paths write the resulting counts back to
 * the ETS parameters.
 */
using Knx.Ets.Sdk.Project;
using System;
using System.Xml;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Input-Controller für Pushbutton
    /// </summary>
    public class BtnInput : EtsInputController
    {
        /// <summary>
        /// Maximale Anzahl der Faltungen eines F-Tasters
        /// </summary>
        public static readonly ushort MAX_BTN_FOLD = 4;
        /// <summary>
        /// Maximale Anzahl der Tasterkanäle
        /// </summary>
        public static readonly ushort MAX_BTN_COUNT = (ushort)(2 * MAX_BTN_FOLD);
        /// <summary>
        /// Maximale Anzahl der Funktions-Namen
        /// </summary>
        public static readonly ushort MAX_BTN_NAMES = (ushort)(2 * MAX_BTN_COUNT);
        /// <summary>
        /// Vorgabe für die Anzahl der Faltungen eines F-Tasters
        /// </summary>
        public static readonly ushort DEFAULT_BTN_FOLD = MAX_BTN_FOLD;

        /// <summary>
        /// Set once by InitProperties; until then AdjustInstanceCount leaves mItems untouched, so
        /// counts can be loaded in any order first.
        /// </summary>
        private bool mInitialized;
        /// <summary>
        /// Button channels (fold); 0 means not yet known.
        /// </summary>
        private int mNumberOfButtons;
        /// <summary>
        /// Button count that mItems was last laid out for; AdjustInstanceCount and
        /// WriteBackEtsParameter sync it, and the setters store 1 instead of 0 so the old item
        /// count stays nonzero.
        /// </summary>
        private int mOldNumberOfButtons;
        /// <summary>
        /// Instances per key; AdjustInstanceCount treats index / instances as the key and index %
        /// instances as the instance slot.
        /// </summary>
        private int mNumberOfInstances;
        /// <summary>
        /// Instance count mItems was last laid out for; a difference from mNumberOfInstances makes
        /// AdjustInstanceCount re-sort the items.
        /// </summary>
        private int mOldNumberOfInstances;
        /// <summary>
        /// Raised only while WriteBackEtsParameter writes the parameter values, and reset in its
        /// finally block.
        /// </summary>
        private bool mIgnoreParameterChanging;

        /// <summary>
        /// Konstruktor
        /// </summary>
        private BtnInput() : base(null, 0)
        {
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="theParent">Parent-Device</param>
        /// <param name="index">Index in der Item-List</param>
        public BtnInput(DeviceWrapper theParent, int index) : base(theParent, index)
        {
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="theParent">Parent-Device</param>
        /// <param name="theIndex">Index in der Item-List</param>
        /// <param name="theName">Beschreibung des Eingangstyps</param>
        public BtnInput(DeviceWrapper theParent, int theIndex, string theName) : this(theParent, theIndex)
        {
            // Counts start at 0, which the setters and AdjustInstanceCount treat as unknown;
            // InitWithXml replaces 0 with 1 instance and DEFAULT_BTN_FOLD channels.
            mNumberOfButtons = 0;
            mNumberOfInstances = 0;
            mInitialized = false;
            mIgnoreParameterChanging = false;
            Name = theName;
        }

        /// <summary>
        /// Image of the pushbutton input type, built from the inherited resource path.
        /// </summary>
        public string ImagePath { get { return IMAGE_RESOURCE_PATH + "/png/pushbutton.png"; } }

        /// <summary>
        /// Sets the button count like NumberOfButtons but without resizing or notifying, so
        /// SetCodedInstanceCount can change both counts before a single AdjustInstanceCount call.
        /// </summary>
        private int InternNumOfButtons
        {
            get { return mNumberOfButtons; }
            set
            {
                // Zero, negative or unchanged values are ignored; when the current count is 0 the
                // old count becomes 1, e.g. going from 0 to 4 leaves mOldNumberOfButtons at 1.
                if (value > 0 && value != mNumberOfButtons)
                {
                    mOldNumberOfButtons = mNumberOfButtons > 0 ? mNumberOfButtons : 1;
                    mNumberOfButtons = value;
                }
            }
        }

        /// <summary>
        /// Instance-count counterpart of InternNumOfButtons, with the same rules for ignored values
        /// and the old count.
        /// </summary>
        private int InternNumOfInstances
        {
            get { return mNumberOfInstances; }
            set
            {
                if (value > 0 && value != mNumberOfInstances)
                {
                    mOldNumberOfInstances = mNumberOfInstances > 0 ? mNumberOfInstances : 1;
                    mNumberOfInstances = value;
                }
            }
        }

        /// <summary>
        /// Anzahl der Tasterkanäle
        /// </summary>
        public int NumberOfButtons
        {
            get { return mNumberOfButtons; }
            set
            {
                // Applies only a positive, changed count; AdjustInstanceCount then uses the saved
                // old count to move items, and does nothing before InitProperties has run.
                if (value > 0 && value != mNumberOfButtons)
                {
                    mOldNumberOfButtons = mNumberOfButtons > 0 ? mNumberOfButtons : 1;
                    mNumberOfButtons = value;
                    // Resizing before notifying means handlers of the change already see mItems at
                    // the new size.
                    AdjustInstanceCount();
                    NotifyPropertyChanged("NumberOfButtons");
                }
            }
        }

        /// <summary>
        /// Anzahl der Instanzen
        /// </summary>
        public override int NumberOfInstances
        {
            get { return mNumberOfInstances; }
            set
            {
                // Same pattern as NumberOfButtons, but a changed instance count makes
                // AdjustInstanceCount redistribute existing items to new slots rather than only
                // append or trim.
                if (value > 0 && value != mNumberOfInstances)
                {
                    mOldNumberOfInstances = mNumberOfInstances > 0 ? mNumberOfInstances : 1;
                    mNumberOfInstances = value;
                    AdjustInstanceCount();
                    NotifyPropertyChanged("NumberOfInstances");
                }
            }
        }

        /// <summary>
        /// Eingangstyp des Input-Controllers
        /// </summary>
        public override int Type { get { return ETS_INPUT_PB; } }

        /// <summary>
        /// Stores the parameter and, when it is active and named, mirrors description, button count
        /// or instance count into the properties.
        /// </summary>
        public override ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter,
                                                          DeviceWrapper theDevice = null)
        {
            ParameterInstanceRef localParam = null;
            if (theParameter != null)
            {
                localParam = ETSParameter.Add(theName, theParameter);
                if ((theParameter.IsActive) && (!string.IsNullOrEmpty(theName)))
                {
                    // Applied only when Add returned nothing or the very same object; if a
                    // different parameter came back, the properties are left alone.
                    if ((localParam == null) || (localParam == theParameter))
                    {
                        if (theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION))
                        {
                            if (theParameter.Value != null)
                                Description = theParameter.Value as string;
                        } else if (theName.Equals(ETSParameters.NORM_PARAM_PB_NUMBUTTONS))
                        {
                            // A value of 0 is ignored by the setter, so the current count stays.
                            if (theParameter.Value != null)
                                NumberOfButtons = Convert.ToInt32(theParameter.Value);
                        } else if (theName.Equals(ETSParameters.NORM_PARAM_PB_NUMINST))
                        {
                            if (theParameter.Value != null)
                                NumberOfInstances = Convert.ToInt32(theParameter.Value);
                        }
                    }
                }
            }
            // Returns the result of Add, or null when no parameter was given.
            return localParam;
        }

        /// <summary>
        /// Berechnung der notwendigen Gruppen-Adresse für einzelne Eingänge
        /// </summary>
        /// <param name="theItemsNum">Index des Eingang in der Eingangsliste</param>
        /// <returns>Gruppen-Adresse-Nr für in der EG-Adresse</returns>
        public override int EtsInstanceNumber(int theItemsNum)
        {
            // Maps an item index to its instance slot, e.g. with 3 instances item 7 gives 7 % 3 =
            // 1; with one instance or none every item gets 0.
            return NumberOfInstances <= 1 ? 0 : theItemsNum % NumberOfInstances;
        }

        /// <summary>
        /// Pulls description and both counts from the active ETS parameters; on the first call it
        /// also marks the controller initialized and lays out mItems for the loaded counts.
        /// </summary>
        public override void InitProperties()
        {
            ParameterInstanceRef localParamRef = ETSParameter[ETSParameters.NORM_PARAM_DESCRIPTION];
            if (localParamRef != null)
            {
                if (localParamRef.IsActive && (localParamRef.Value != null))
                    Description = localParamRef.Value as string;
            }
            localParamRef = ETSParameter[ETSParameters.NORM_PARAM_PB_NUMBUTTONS];
            if (localParamRef != null)
            {
                if (localParamRef.IsActive && (localParamRef.Value != null))
                    NumberOfButtons = Convert.ToInt32(localParamRef.Value);
            }
            localParamRef = ETSParameter[ETSParameters.NORM_PARAM_PB_NUMINST];
            if (localParamRef != null)
            {
                if (localParamRef.IsActive && (localParamRef.Value != null))
                    NumberOfInstances = Convert.ToInt32(localParamRef.Value);
            }

            if (!mInitialized)
            {
                mInitialized = true;
                // Old counts equal the current ones, so AdjustInstanceCount takes the append/trim
                // branch instead of re-sorting items on this first layout.
                mOldNumberOfButtons = mNumberOfButtons;
                mOldNumberOfInstances = mNumberOfInstances;
                AdjustInstanceCount();
            }
        }

        /// <summary>
        /// Initialisiert den Input-Controller
        /// <para>(überschreibt Vorgabewerte) </para>
        /// </summary>
        public override void Init()
        {
            // Counts go back to 0 without touching mItems or mInitialized; the notifications tell
            // listeners about the reset.
            base.Init();
            mNumberOfButtons = 0;
            mNumberOfInstances = 0;
            NotifyPropertyChanged("NumberOfButtons");
            NotifyPropertyChanged("NumberOfInstances");
        }

        /// <summary>
        /// Writes the base element plus the fold and instance counts, then the items as children.
        /// </summary>
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement device = base.ToXml(theDevice, doc);

            // Anzahl der Kanäle eines F-Tasters
            XmlAttribute attr = doc.CreateAttribute("fold");
            attr.Value = mNumberOfButtons.ToString();
            device.Attributes.Append(attr);

            //   Anzahl der Instanzen
            attr = doc.CreateAttribute("noi");
            attr.Value = mNumberOfInstances.ToString();
            device.Attributes.Append(attr);

            XmlElement instances = doc.CreateElement(XML_NODE_INSTANCES);
            // Only items of the current layout are written, e.g. 2 instances × 4 buttons × 2 = 16
            // even if mItems holds more; null entries are skipped.
            int itemsCount = Math.Min(mItems.Count, mNumberOfInstances * mNumberOfButtons * 2);
            for (int iCount = 0; iCount < itemsCount; iCount++)
            {
                IEtsInput item = mItems[iCount];
                if (item != null)
                    instances.AppendChild(item.ToXml(theDevice, doc));
            }
            device.AppendChild(instances);
            return device;
        }

        /// <summary>
        /// Restores counts and items from XML in the layout ToXml writes, then writes the counts
        /// back to the ETS parameters.
        /// </summary>
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            // Fallbacks taken before the base call: 1 instance and DEFAULT_BTN_FOLD channels when
            // the counts are still 0.
            int noInstances = (mNumberOfInstances == 0) ? 1 : mNumberOfInstances;
            int noFolding = (mNumberOfButtons == 0) ? DEFAULT_BTN_FOLD : mNumberOfButtons;
            base.InitWithXml(theDevice, theElement);

            // Anzahl der Kanäle eines F-Tasters
            XmlAttribute attr = theElement.Attributes["fold"];
            if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)))
            {
                // Only 1 to MAX_BTN_FOLD is accepted; anything else keeps the fallback.
                if ((int.TryParse(attr.Value, out int iNumberValue)) && (iNumberValue > 0) &&
                    (iNumberValue <= MAX_BTN_FOLD))
                    noFolding = iNumberValue;
            }

            //   Anzahl der Instanzen
            attr = theElement.Attributes["noi"];
            if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)))
            {
                // The upper bound is exclusive: values up to MAX_ETS_INSTANCES - 1 are accepted.
                if ((int.TryParse(attr.Value, out int iNumberValue)) && (iNumberValue > 0) &&
                    (iNumberValue < MAX_ETS_INSTANCES))
                    noInstances = iNumberValue;
            }

            // Fields are set directly, bypassing the setters, so AdjustInstanceCount does not run;
            // the loop and the trim/pad below size the list instead.
            mNumberOfInstances = noInstances;
            mNumberOfButtons = noFolding;
            int iCounter = 0;
            int iMaxItemCount = noInstances * noFolding * 2;
            // Instanzen des Eingangs ...
            foreach (XmlElement childNode in theElement.ChildNodes)
            {
                if (childNode.Name.Equals(XML_NODE_INSTANCES, StringComparison.InvariantCultureIgnoreCase) &&
                    (childNode.HasChildNodes))
                {
                    // Saved instances are matched by position: existing items are reinitialized in
                    // place, and new ones are created only while the list is below the target
                    // size.
                    foreach (XmlElement innerNode in childNode.SelectNodes("EtsInstance"))
                    {
                        if (mItems.Count > iCounter)
                            mItems[iCounter].InitWithXml(theDevice, innerNode);
                        else
                        {
                            if (mItems.Count < iMaxItemCount)
                                mItems.Add(new EtsInstance(theDevice, innerNode, this));
                        }

                        iCounter++;
                    }
                }
            }

            // Enforces exactly instances × fold × 2 items, e.g. 1 instance with 4 channels gives
            // 8; surplus items are dropped from the end and missing ones appended.
            while (mItems.Count > iMaxItemCount)
                mItems.RemoveAt(mItems.Count - 1);
            while (mItems.Count < iMaxItemCount)
                mItems.Add(new EtsInstance(this, mItems.Count, DevInputInstance.InstanceEnumType.Normal));

            NotifyPropertyChanged("NumberOfInstances");
            NotifyPropertyChanged("NumberOfButtons");

            // Writes the possibly corrected counts back so the ETS parameters agree with the
            // loaded layout.
            WriteBackEtsParameter();
        }

        /// <summary>
        /// Only delegates to the base class.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

#pragma warning disable 0618
        /// <summary>
        /// Setzt die Anzahl der Instanzen bei dem kompakten Format
        /// </summary>
        /// <param name="theCode">Code der Anzahl der Instanzen</param>
        public override void SetCodedInstanceCount(byte theCode)
        {
            // The low nibble holds the button count and the high nibble the instance count, e.g.
            // 0x24 gives 4 buttons and 2 instances.
            int codedButtons = theCode & 0x0f;
            int codedNumber = (theCode >> 4) & 0x0f;

            // A zero in either nibble, or a code matching the current counts, leaves everything as
            // is.
            if ((codedButtons == 0) || (codedNumber == 0) ||
                ((mNumberOfButtons == codedButtons) && (mNumberOfInstances == codedNumber)))
                return;

            // Both counts change through the internal setters, so mItems is rebuilt once, after
            // both are in place.
            InternNumOfButtons = codedButtons;
            InternNumOfInstances = codedNumber;
            AdjustInstanceCount();
            NotifyPropertyChanged("NumberOfButtons");
            NotifyPropertyChanged("NumberOfInstances");
            // Saves the decoded counts back into the ETS parameters.
            WriteBackEtsParameter();
        }
#pragma warning restore 0618

        /// <summary>
        /// Eigenschaft eines Parameters wurde in der EST geändert -> Member aktualisieren
        /// </summary>
        /// <param name="sender">Parameter für die das Ereignis ausgelöst hat</param>
        /// <param name="e">zusätzliche Ereignisdaten</param>
        /// <returns>true wenn Ereignis behandelt wurde</returns>
        protected override bool EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e)
        {
            // Maps a changed ETS parameter to the matching property by its extracted name; other
            // names are ignored, but the event is still reported as handled.
            ParameterInstanceRef localParam = e.Parameter;
            string name = Utils.ExtractParamName(localParam);

            if (name.Equals(ETSParameters.NORM_PARAM_DESCRIPTION))
                Description = localParam.Value.ToString();
            else if (name.Equals(ETSParameters.NORM_PARAM_PB_NUMBUTTONS))
                NumberOfButtons = Convert.ToInt32(localParam.Value);
            else if (name.Equals(ETSParameters.NORM_PARAM_PB_NUMINST))
                NumberOfInstances = Convert.ToInt32(localParam.Value);

            return true;
        }

        //******************************************** privat ********************************************/
        /// <summary>
        /// Sucht den freien Instanzen-Index
        /// </summary>
        /// <param name="theOldKeyNum">ALTE Anzahl der Kanäle</param>
        /// <param name="theInstanceNum">Aktueller Instanzen-Index</param>
        /// <returns>Index des freien Instanzen bzw. 255</returns>
        private int findFreeInstanceIndex(int theOldKeyNum, int theInstanceNum)
        {
            // 255 is returned when no slot is found; AdjustInstanceCount adds the result to the
            // key's base index.
            const int max = 255;
            int freeInstanceNr = max;
            int iKoInstances = mItems.Count;

            // mNumberOfInstances already holds the new count here, so only items past this index
            // are searched; the incoming theInstanceNum is overwritten by the number of those
            // items.
            int iOldInstances = mNumberOfInstances * theOldKeyNum;
            if (iOldInstances < iKoInstances)
            {
                theInstanceNum = iKoInstances - iOldInstances;
                // Searches from the last item backwards and returns the offset of the first one
                // flagged Unplaced or lower, e.g. with 24 items and index 2 it checks offsets 21
                // down to 0.
                while (--theInstanceNum >= 0)
                {
                    if (mItems[iOldInstances + theInstanceNum].CommissionFlag <= ControllerItem.CommissioningFlag.Unplaced)
                    {
                        freeInstanceNr = theInstanceNum;
                        break;
                    }
                }
            }
            return freeInstanceNr;
        }

        /// <summary>
        /// Anzahl der Instanzen des Eingangskanals kontrollieren, diese wird aus der Anz.d.Kanäle
        /// und der Anzahl der Faltung berechnet.
        /// </summary>
        private void AdjustInstanceCount()
        {
            // Rebuilds mItems to hold instances × buttons × 2 items.
            bool positionChanged   = false;
            int  newItemsCount  = mNumberOfInstances * mNumberOfButtons * 2;
            int   oldItemsCount  = mOldNumberOfInstances * mOldNumberOfButtons * 2;
            // Nothing happens before InitProperties has run or while either count is 0.
            if (mInitialized && (newItemsCount > 0))
            {
                // A changed instance count shifts every item's slot, so the list is rebuilt;
                // otherwise items are only appended or trimmed at the end.
                if ((oldItemsCount > 0) && (mOldNumberOfInstances != mNumberOfInstances))
                {
                    positionChanged = true;
                    IEtsInput[] itemArray = new IEtsInput[newItemsCount];

                    for (int iCount = 0; iCount < mItems.Count; iCount++)
                    {
                        IEtsInput localItem = mItems[iCount];
                        // Only items whose commissioning flag is Ignored or higher are carried
                        // over; the others are replaced by fresh items below.
                        if ((localItem != null) && (localItem.CommissionFlag >= ControllerItem.CommissioningFlag.Ignored))
                        {
                            // The old slot is index % old instances and the key is index / old
                            // instances; e.g. going from 2 to 3 instances, item 5 (slot 1, key 2)
                            // moves to 3 × 2 + 1 = 7, while a slot that no longer fits is looked
                            // up with findFreeInstanceIndex.
                            int iOldKeyNo = iCount % mOldNumberOfInstances;
                            int iNewKeyNo = iCount / mOldNumberOfInstances;
                            int iCalcIndex = (mNumberOfInstances * iNewKeyNo) +
                                             (iOldKeyNo < mNumberOfInstances ?
                                                iOldKeyNo :
                                                findFreeInstanceIndex(iNewKeyNo, iOldKeyNo));
                            // The first item mapped to a slot keeps it; an item landing on a taken
                            // slot or beyond the new size is dropped after its linked item is
                            // unlinked.
                            if ((iCalcIndex < newItemsCount) && (itemArray[iCalcIndex] == null))
                                itemArray[iCalcIndex] = localItem;
                            else
                            {
                                if (localItem is EtsInstance instance)
                                    instance.LinkedItem?.Unlink();
                            }
                        }
                    }

                    mItems.Clear();
                    for (int iCount = 0; iCount < itemArray.Length; iCount++)
                    {
                        // Empty slots get new unassigned instances, so the list ends with exactly
                        // newItemsCount entries.
                        if (itemArray[iCount] == null)
                            itemArray[iCount] = new EtsInstance(this, iCount, EtsInstance.ETS_ADDR_UNASSIGNED, DevInputInstance.InstanceEnumType.Normal);
                        mItems.Add(itemArray[iCount]);
                    }
                } else
                {
                    while (mItems.Count < newItemsCount)
                    {
                        mItems.Add(new EtsInstance(this, mItems.Count, 
                                                   EtsInstance.ETS_ADDR_UNASSIGNED,
                                                   DevInputInstance.InstanceEnumType.Normal));
                        positionChanged = true;
                    }

                    // Trimmed items are unlinked from their linked item before removal.
                    while (mItems.Count > newItemsCount)
                    {
                        (mItems[mItems.Count - 1] as EtsInstance)?.LinkedItem?.Unlink();
                        mItems.RemoveAt(mItems.Count - 1);
                        positionChanged = true;
                    }
                }

                // Any move, addition or removal makes every item in the list report a position
                // change.
                if (positionChanged)
                {
                    foreach (IEtsInput item in mItems)
                        ((EtsInstance) item).NotifyPositionChanged();
                }
                // The current counts become the base for the next comparison.
                mOldNumberOfButtons = mNumberOfButtons;
                mOldNumberOfInstances = mNumberOfInstances;
            }
        }

        /// <summary>
        /// Werden in der User-Interface Parameteränderungen durch den Benutzer vorgenommen, dann müssen diese auch in die
        /// Projektdatei wegeschrieben werden.
        /// </summary>
        private void WriteBackEtsParameter()
        {
            // The flag stays set only while the two parameters are written; the finally block
            // clears it even if a write throws.
            mIgnoreParameterChanging = true;
            try
            {
                // Missing parameters are skipped, and any exception is swallowed, leaving the
                // in-memory counts unchanged.
                ParameterInstanceRef localParamRef = ETSParameter[ETSParameters.NORM_PARAM_PB_NUMBUTTONS];
                if (localParamRef != null)
                {
                    // Syncing the old count here makes a later AdjustInstanceCount compare against
                    // the written value.
                    localParamRef.Value = mNumberOfButtons;
                    mOldNumberOfButtons = mNumberOfButtons;
                }

                localParamRef = ETSParameter[ETSParameters.NORM_PARAM_PB_NUMINST];
                if (localParamRef != null)
                {
                    localParamRef.Value = mNumberOfInstances;
                    mOldNumberOfInstances = mNumberOfInstances;
                }

            } catch { }
            finally
            {
                mIgnoreParameterChanging = false;
            }
        }
    }
}
