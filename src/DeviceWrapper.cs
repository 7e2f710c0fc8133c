/*
 * Holds the full configuration of one lighting controller and moves it between three places: the
 * UI, XML blobs and the device. The UI sees it through change notifications and bound lists. XML
 * goes in through Initialize and InitWithOldXml and out through Serialize and SerializeDiag. The
 * device is reached through DeviceConnection property reads and writes. Fixed-size arrays pair
 * ETS-side ECG channels with device-side DevECG ballasts, and hold groups, device inputs and input
 * instances. Scenes, effects and templates are built on first access and rebuilt after Clear.
 * Device operations toggle IsBusy, report through an IProgressIndicator and turn their exceptions
 * into message boxes.
 */
namespace Dalie64.DcaApp {

    using Dalie64.Diagnostics; using Localization;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    using static ETSParameters;
    using PropertyType = DeviceConnection.PropertyType;
    using ColorValueType = WpfColorPicker.Base.ColorValueType;

    /// <summary>
    /// CommonViewModel supplies NotifyPropertyChanged and the Dispose that this class overrides and
    /// calls last. Most setters here notify only when the value really changes, so assigning the
    /// same value again raises no event.
    /// </summary>
    public class DeviceWrapper : CommonViewModel {

        #region Constants
        /// <summary>
        /// Max supported amount of effects
        /// </summary>
        public static readonly ushort MAX_EFFECTS = 16;

        /// <summary>
        /// Max supported amount of Scenes
        /// </summary>
        public static readonly ushort MAX_SCENES = 16;

        /// <summary>
        /// Max supported amount of Templates
        /// </summary>
        public static readonly ushort MAX_TEMPLATES = 16;

        /// <summary>
        /// Max supported number of template commands
        /// </summary>
        public static readonly ushort MAX_TPL_COMMANDS = 300;

        /// <summary>
        /// Max supported amount of effect steps
        /// </summary>
        public static readonly ushort MAX_EFFECT_STEPS = 500;

        /// <summary>
        /// The (fixed) default KNX port number.
        /// </summary>
        public static readonly ushort DEFAULT_KNX_PORT = 3671;
        #endregion

        #region Application setting 
        /// <summary>
        /// Application root node name for application setting storage
        /// </summary>
        public static readonly string XML_ROOTNAME = "device";

        /// <summary>
        /// Application node name for application setting storage
        /// </summary>
        public static readonly string XML_NODE_GROUPS = "groups";

        /// <summary>
        /// Application node name for application setting storage
        /// </summary>
        public static readonly string XML_NODE_DEVECGS = "devecgs";

        /// <summary>
        /// Application node name for application setting storage
        /// </summary>
        public static readonly string XML_NODE_ECGS = "ecgs";

        /// <summary>
        /// Application node name for application setting storage
        /// </summary>
        public static readonly string XML_NODE_INPUTS = "inputs";

        /// <summary>
        /// Application node name for application setting storage
        /// </summary>
        public static readonly string XML_NODE_MDS = "mds";

        /// <summary>
        /// Application node name for application setting storage for push buttons
        /// </summary>
        public static readonly string XML_NODE_PBS = "pbs";

        /// <summary>
        /// Application node name for application setting storage for gis
        /// </summary>
        public static readonly string XML_NODE_GIS = "gis";

        /// <summary>
        /// Application root node name for application setting storage diagnostic data
        /// </summary>
        public static readonly string XML_DIAGNAME = "diagnose";

        /// <summary>
        /// Application node name for application setting storage effects
        /// </summary>
        public static readonly string XML_NODE_EFFECTS = "effects";

        /// <summary>
        /// Application node name for application setting storage scenes
        /// </summary>
        public static readonly string XML_NODE_SCENES = "scenes";

        /// <summary>
        /// Application node name for application setting storage templates
        /// </summary>
        public static readonly string XML_NODE_TEMPLATES = "templates";

        /// <summary>
        /// Device can restore attribute. Indicates valid commissioning data.
        /// </summary>
        public static readonly string XML_ATTR_CANRESTORE = "CanRestore";

        /// <summary>
        /// Can contain number of ecg channels after xml import
        /// </summary>
        public static readonly string XML_ATTR_NUMECGS = "num-ecgs";

        /// <summary>
        /// Can contain number of motion detector channels after xml import
        /// </summary>
        public static readonly string XML_ATTR_NUMMDS = "num-mds";

        /// <summary>
        /// Token name to identify accepted xml nodes
        /// </summary>
        public static readonly string XML_ATTR_TYPTOKEN = "e64pro";

        /// <summary>
        /// Collection with old ids that are accepted
        /// </summary>
        public static readonly string[] ACCEPTED_TYPTOKENS = { "e64" };

        /// <summary>
        /// Backup file name for plugin configuration
        /// </summary>
        public static readonly string BACKUP_STORE = "Dalie64-Backup-Store";
        #endregion

        #region Local Vars
        /// <summary>
        /// Owning manager, fixed at construction. It hands out DeviceConnection objects for
        /// ObjIndex, answers firmware queries, persists data and receives the ECG and motion
        /// detector counts read during XML import. Its Context.View shows the Yes/No prompts used
        /// by the validation and download methods.
        /// </summary>
        private readonly ChannelManager mChannelManager;
        /// <summary>
        /// The group, ECG and device ECG slots are allocated in the constructor and a fresh object
        /// is placed in every index. Methods index them directly without null checks; only Dispose
        /// empties them.
        /// </summary>
        private Group[] mGroupItems;
        private ECG[] mECGItems;
        private DevECG[] mDevEcgs;
        /// <summary>
        /// Device input slots are also filled for every index in the constructor; the null checks
        /// other methods make on them only matter once Dispose has run.
        /// </summary>
        private DevInput[] mDevInputs;
        /// <summary>
        /// Unlike the other arrays, instance slots start empty and are created on demand by
        /// DevInstance or InputsSynchronize, so every loop over this array skips null entries.
        /// </summary>
        private DevInputInstance[] mDevInputInstances;
        /// <summary>
        /// The motion detector, push button and generic input lists are filled up to their maximum
        /// counts in the constructor; XML import and the Add*Parameter helpers index them by
        /// position.
        /// </summary>
        private ObservableCollection<MdInput> mMotionDetectorItems;
        private ObservableCollection<BtnInput> mPushButtonItems;
        private ObservableCollection<GenInput> mGenericInputItems;
        /// <summary>
        /// Reset to zero by InitDevInputs and raised by one for each instance record
        /// InputsSynchronize examines; ReadInputStatus divides by it for its progress figure.
        /// </summary>
        private int mTotalNumberOfInstances;
        /// <summary>
        /// Overwritten on every read of HasNoTemplates.
        /// </summary>
        private Firmware mFirmware = null;
        private EtsInputController mSelectedInputController;

        /// <summary>
        /// Collection of all configured effects
        /// </summary>
        private List<Dalie64.DcaApp.Effects.Effect> mEffectItems = null;

        /// <summary>
        /// Collection of all configured scenes
        /// </summary>
        private List<Dalie64.DcaApp.Scenes.Scene> mSceneItems = null;

        /// <summary>
        /// Collection of all configured live templates
        /// </summary>
        private List<Dalie64.DcaApp.Templates.Tpl> mTemplateItems = null;
        /// <summary>
        /// Created by the first LoadReportData call and refreshed in place by later calls.
        /// </summary>
        private Reports.Report mReport = null;

        /// <summary>
        /// Expected ecg items counter. Will be set by xml import.
        /// </summary>
        private ushort mExpectedECGs;
        /// <summary>
        /// Backs IsBusy; the constructor writes the field directly so no notification is raised
        /// while the object is still being built.
        /// </summary>
        private bool mIsBusy;
        private bool mCanRestore = false;
        private bool mCanStopExecution = false;
        /// <summary>
        /// Set in the finally block of the XML Initialize, even after a failed import. Once it is
        /// true, switching IsInitialized on no longer runs the parameterless Initialize, which
        /// would reset the ECGs just loaded.
        /// </summary>
        private bool mBlobLoaded;
        private Trace mTrace = null;

        /// <summary>
        /// Fx list lock flag. 
        /// </summary>
        private bool mFxListLocked;

        /// <summary>
        /// Gates the three HasDirty setters: until this is true they ignore every assignment, which
        /// is why the imports write the dirty backing fields directly.
        /// </summary>
        private bool mIsInitialized;
        private Dalie64.DcaApp.Effects.Effect mActiveEffect;
        /// <summary>
        /// Dirty flags for effects, scenes and templates are raised by the item PropertyChanged
        /// handlers and cleared through their setters after a device read or write.
        /// </summary>
        private bool mHasDirtyEffect;

        private Dalie64.DcaApp.Scenes.Scene mActiveScene;
        private bool mHasDirtyScene;

        private Dalie64.DcaApp.Templates.Tpl mActiveTemplate;
        private bool mHasDirtyTemplate;

        /// <summary>
        /// Running total of template commands across all templates, maintained by UpdateTplCmdCount
        /// and clamped so it does not drop below zero.
        /// </summary>
        private int mTplCmdCount;
        /// <summary>
        /// Set once by Dispose; afterwards Dispose does nothing and the three Initialize variants
        /// throw InvalidOperationException.
        /// </summary>
        private bool mIsDisposed;

        #endregion

        #region Ctors./Dtors.
        /// <summary>
        /// Ctor
        /// </summary>
        public DeviceWrapper(ChannelManager theManager, int theIndex = 0)
        {
            // The field already holds false, so the setter's change test skips this assignment and
            // the parameterless Initialize is not run during construction.
            IsInitialized = false;
            // Busy is raised through the field for the duration of construction and cleared again
            // at the end, without notifications.
            mIsBusy = true;
            mBlobLoaded = false;
            mChannelManager = theManager;
            ObjIndex = theIndex;
            mExpectedECGs = DevECG.MAX_ECG_COUNT;
            // Each array is sized from its class's maximum count and the loops below fill one
            // object per slot, passing the slot number, so index i of ECGs and of DevECGs always
            // names the same slot number.
            mECGItems = new ECG[DevECG.MAX_ECG_COUNT];
            mDevEcgs = new DevECG[DevECG.MAX_ECG_COUNT];
            mGroupItems = new Group[Group.MAX_GROUP_COUNT];
            mDevInputs = new DevInput[DevInput.MAX_INPUT_COUNT];
            mDevInputInstances = new DevInputInstance[DevInputInstance.MAX_INSTANCE_COUNT];
            // The bound input lists are created as AsyncObservableCollection but exposed to
            // callers as plain ObservableCollection.
            mMotionDetectorItems = new AsyncObservableCollection<MdInput>();
            mPushButtonItems = new AsyncObservableCollection<BtnInput>();
            mGenericInputItems = new AsyncObservableCollection<GenInput>();
            DeviceInputs = new AsyncObservableCollection<DevInput>();
            UnassignedDeviceECGs = new AsyncObservableCollection<DevECG>();
            FxECGs = new AsyncObservableCollection<ECG>();
            mCanRestore = false;
            mCanStopExecution = false;

            mReport = null;

            // construct arrays

            #region Init ECG arrays 
            for (int i = 0; i < mECGItems.Length; i++) {
                // ECG and DevECG objects receive this wrapper and their slot index; they are
                // paired only by index here, and real links are made later through AssignEcg, XML
                // import or device reads.
                mECGItems[i] = new ECG(this, i);
                mDevEcgs[i] = new DevECG(this, i);
            } 
            #endregion

            #region Init group arrays
            for (int j = 0; j < mGroupItems.Length; j++) {
                mGroupItems[j] = new Group(this, j);
            }
            #endregion

            #region Init device input array
            for (int k = 0; k < mDevInputs.Length; k++) {
                mDevInputs[k] = new DevInput(this, k);
            }
            #endregion

            #region init ets inputs
            // List sizes follow MdInput.MAX_MD_COUNT, BtnInput.MAX_BTN_COUNT and
            // GenInput.MAX_GI_COUNT; the XML import tests ids against the same constants before
            // indexing these lists.
            for (int k = 0; k < MdInput.MAX_MD_COUNT; k++) {
                mMotionDetectorItems.Add(new MdInput(this, k));
            }

            for (int k = 0; k < BtnInput.MAX_BTN_COUNT; k++) {
                mPushButtonItems.Add(new BtnInput(this, k));
            }

            for (int k = 0; k < GenInput.MAX_GI_COUNT; k++) {
                mGenericInputItems.Add(new GenInput(this, k));
            }
            #endregion

            // These flags are set last, once every slot has been created.
            mFxListLocked = false;
            mIsBusy = false;
            AllowNotification = true;
            mSelectedInputController = null;            
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the selected input controller
        /// </summary>
        public EtsInputController SelectedInputController {
            get => mSelectedInputController;
            set {
                // Change-only notification: assigning the controller that is already selected
                // raises nothing.
                if (value != mSelectedInputController) {
                    mSelectedInputController = value;
                    NotifyPropertyChanged(nameof(SelectedInputController));
                }
            }
        }

        /// <summary>
        /// Either allows ior denies notifications 
        /// <para>set true to allow and false to deny.</para>
        /// <para>This is used during file import operations.</para>
        /// </summary>
        public bool AllowNotification { get; set; }

        /// <summary>
        /// Gets the index of this device instance
        /// </summary>
        public int ObjIndex { get; private set; }

        /// <summary>
        /// Gets if device is initialized (to prevent slow performance on noticing all etsItems at restart)
        /// </summary>
        public bool IsInitialized {
            get => mIsInitialized;
            internal set {
                // Switching to true runs the parameterless Initialize first unless an XML blob was
                // loaded. The field is written afterwards, so the HasDirty setters still treat the
                // wrapper as uninitialized while Initialize runs. Switching to false only stores
                // the value and resets nothing.
                if (value != mIsInitialized) {
                    if (value && !mBlobLoaded) {
                        this.Initialize();
                    }
                    mIsInitialized = value;
                }
            }
        }

        /// <summary>
        /// Gets the channel management that owns this device instance
        /// </summary>
        public ChannelManager ChannelManager { get => mChannelManager; }

        /// <summary>
        /// Gets the collection of all device ecg groups
        /// </summary>
        public Group[] Groups { get => mGroupItems; }

        /// <summary>
        /// Gets the collection off all configurable ecgs.
        /// </summary>
        public DevECG[] DevECGs { get => mDevEcgs; }

        /// <summary>
        /// Gets the collection of device ecgs that are not assigned to a group
        /// </summary>
        public ObservableCollection<DevECG> UnassignedDeviceECGs { get; private set; }

        /// <summary>
        /// Gets the collection off all configurable ecgs.
        /// </summary>
        public ECG[] ECGs { get => mECGItems; }

        /// <summary>
        /// Gets the collection of configured motion detectors
        /// </summary>
        public ObservableCollection<MdInput> MDs { get => mMotionDetectorItems; }

        /// <summary>
        /// Gets the collection of configured push buttons
        /// </summary>
        public ObservableCollection<BtnInput> PBs { get => mPushButtonItems; }

        /// <summary>
        /// Gets the collection of configured generic inputs
        /// </summary>
        public ObservableCollection<GenInput> GIs { get => mGenericInputItems; }

        /// <summary>
        /// Gets the collection of device inputs that are not assigned
        /// </summary>
        public ObservableCollection<DevInput> DeviceInputs { get; private set; }

        /// <summary>
        /// Gets the collection of all device ecg channels that are active for Fx
        /// </summary>
        public ObservableCollection<ECG> FxECGs { get; private set; }

        /// <summary>
        /// Gets or sets the active effect
        /// </summary>
        public Dalie64.DcaApp.Effects.Effect ActiveEffect {
            // With no effect chosen the getter falls back to the first effect, building the list
            // if needed. It writes the field directly, so IsActive is not set on that effect and
            // no notification is raised.
            get {
                if (mActiveEffect == null) {
                    mActiveEffect = this.Effects[0]; // First is the active bootup effect
                }
                return mActiveEffect;
            }
            set {
                // Assigning the current effect again skips the whole block. Otherwise the new
                // effect is marked active before the previous one is cleared, and a null value
                // just clears the previous effect.
                if (mActiveEffect != value) {
                    Dalie64.DcaApp.Effects.Effect temp = mActiveEffect;
                    mActiveEffect = value;
                    if (mActiveEffect != null) {
                        mActiveEffect.IsActive = true;
                    }
                    if (temp != null) {
                        temp.IsActive = false;
                    }
                    NotifyPropertyChanged("ActiveEffect");
                }
            }
        }

        /// <summary>
        /// Returns the collection of all configured effects.
        /// </summary>
        public List<Dalie64.DcaApp.Effects.Effect> Effects {
            // Built on first access with MAX_EFFECTS entries indexed 0 to 15, each wired to
            // Effect_PropertyChanged. Clear disposes and drops the list, so the next access
            // creates new Effect objects and earlier references go stale.
            get {
                if (mEffectItems == null) {
                    mEffectItems = new List<Dalie64.DcaApp.Effects.Effect>(MAX_EFFECTS);
                    for (int i = 0; i < MAX_EFFECTS; ++i) {
                        Dalie64.DcaApp.Effects.Effect efx = new Dalie64.DcaApp.Effects.Effect(this, i);
                        mEffectItems.Add(efx);
                        efx.PropertyChanged += this.Effect_PropertyChanged;
                    }
                }
                return mEffectItems;
            }
        }

        /// <summary>
        /// Gets or sets if the dirty flag is set
        /// </summary>
        public bool HasDirtyEffect {
            get => mHasDirtyEffect;
            set {
                // Ignored until the wrapper is initialized and when unchanged. Clearing the flag
                // also resets IsDirty on every effect. Those resets raise Effect_PropertyChanged,
                // which reacts only to IsDirty becoming true, so clearing does not feed back into
                // this setter.
                if (mIsInitialized && value != mHasDirtyEffect) {
                    mHasDirtyEffect = value;
                    NotifyPropertyChanged("HasDirtyEffect");
                    if (!mHasDirtyEffect) {
                        foreach (Dalie64.DcaApp.Effects.Effect obj in this.mEffectItems) {
                            obj.IsDirty = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the active scene
        /// </summary>
        public Dalie64.DcaApp.Scenes.Scene ActiveScene {
            // Same fallback as ActiveEffect: the first scene is taken through the field, so
            // IsActive is not set and nothing is notified.
            get {
                if (mActiveScene == null) {
                    mActiveScene = this.Scenes[0]; // First is the active bootup scene
                }
                return mActiveScene;
            }
            set {
                // Same order as the effect setter: the new scene is marked active before the old
                // one is cleared, and reassigning the current scene does nothing.
                if (mActiveScene != value) {
                    Dalie64.DcaApp.Scenes.Scene temp = mActiveScene;
                    mActiveScene = value;
                    if (mActiveScene != null) {
                        mActiveScene.IsActive = true;
                    }
                    if (temp != null) {
                        temp.IsActive = false;
                    }
                    NotifyPropertyChanged("ActiveScene");
                }
            }
        }

        /// <summary>
        /// Returns the collection of all configured scenes.
        /// </summary>
        public List<Dalie64.DcaApp.Scenes.Scene> Scenes {
            // Sixteen scenes are created on first access, each wired to Scene_PropertyChanged, and
            // rebuilt as new objects after Clear.
            get {
                if (mSceneItems == null) {
                    mSceneItems = new List<Dalie64.DcaApp.Scenes.Scene>(MAX_SCENES);
                    for (int i = 0; i < MAX_SCENES; ++i) {
                        Dalie64.DcaApp.Scenes.Scene scene = new Dalie64.DcaApp.Scenes.Scene(this, i);
                        mSceneItems.Add(scene);
                        scene.PropertyChanged += this.Scene_PropertyChanged;
                    }
                }
                return mSceneItems;
            }
        }

        /// <summary>
        /// Gets or sets if the dirty flag is set
        /// </summary>
        public bool HasDirtyScene {
            get => mHasDirtyScene;
            set {
                // Behaves like HasDirtyEffect: gated by initialization, and clearing it resets
                // IsDirty on every scene.
                if (mIsInitialized && value != mHasDirtyScene) {
                    mHasDirtyScene = value;
                    NotifyPropertyChanged("HasDirtyScene");
                    if (!mHasDirtyScene) {
                        foreach (Dalie64.DcaApp.Scenes.Scene obj in mSceneItems) {
                            obj.IsDirty = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the active template
        /// </summary>
        public Dalie64.DcaApp.Templates.Tpl ActiveTemplate {
            // Same fallback as the other Active getters: the first template is taken without
            // setting IsActive or notifying.
            get {
                if (mActiveTemplate == null) {
                    mActiveTemplate = Templates[0]; // First is the active bootup tpl
                }
                return mActiveTemplate;
            }
            set {
                if (mActiveTemplate != value) {
                    Dalie64.DcaApp.Templates.Tpl temp = mActiveTemplate;
                    mActiveTemplate = value;
                    if (mActiveTemplate != null) {
                        mActiveTemplate.IsActive = true;
                    }
                    if (temp != null) {
                        temp.IsActive = false;
                    }
                    NotifyPropertyChanged("ActiveTemplate");
                }
            }
        }

        /// <summary>
        /// Returns the collection of all configured templates.
        /// </summary>
        public List<Dalie64.DcaApp.Templates.Tpl> Templates {
            // Sixteen templates are created on first access, each wired to Tpl_PropertyChanged,
            // and rebuilt as new objects after Clear.
            get {
                if (mTemplateItems == null) {
                    mTemplateItems = new List<Dalie64.DcaApp.Templates.Tpl>(MAX_TEMPLATES);
                    for (int i = 0; i < MAX_TEMPLATES; ++i) {
                        Dalie64.DcaApp.Templates.Tpl tpl = new Dalie64.DcaApp.Templates.Tpl(this, i);
                        mTemplateItems.Add(tpl);
                        tpl.PropertyChanged += this.Tpl_PropertyChanged;
                    }
                }
                return mTemplateItems;
            }
        }

        /// <summary>
        /// Gets or sets if the dirty flag is set
        /// </summary>
        public bool HasDirtyTemplate {
            get => mHasDirtyTemplate;
            set {
                // Behaves like HasDirtyEffect: gated by initialization, and clearing it resets
                // IsDirty on every template.
                if (mIsInitialized && value != mHasDirtyTemplate) {
                    mHasDirtyTemplate = value;
                    NotifyPropertyChanged("HasDirtyTemplate");
                    if (!mHasDirtyTemplate) {
                        foreach (Dalie64.DcaApp.Templates.Tpl item in mTemplateItems) {
                            item.IsDirty = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True once the command total reaches MAX_TPL_COMMANDS, the same limit WriteTemplates uses
        /// when it trims the command table.
        /// </summary>
        public bool TemplateCountExceeds {
            get => mTplCmdCount >= MAX_TPL_COMMANDS;
        }

        public int TplCmdCount { get => mTplCmdCount; }

        #region Methods
        /// <summary>
        /// Adds theCount, which may be negative, to the running total, or replaces the total when
        /// isTotal is true, then clamps at zero. TplCmdCount is notified on every call,
        /// TemplateCountExceeds only when the limit is crossed. With 298 stored, adding 5 gives 303
        /// and flips the flag to true; adding -10 to 303 gives 293 and flips it back.
        /// </summary>
        public void UpdateTplCmdCount(int theCount, bool isTotal = false) {
            // The old limit state is taken before the update so the crossing test below can
            // compare both sides.
            bool _old = mTplCmdCount >= MAX_TPL_COMMANDS;
            if (isTotal) {
                mTplCmdCount = 0;
            }

            mTplCmdCount += theCount;
            if (mTplCmdCount < 0) {
                mTplCmdCount = 0;
            }

            this.NotifyPropertyChanged("TplCmdCount");
            if ((mTplCmdCount >= MAX_TPL_COMMANDS) != _old) {
                this.NotifyPropertyChanged("TemplateCountExceeds");
            }
        }

        #endregion Methods

        public Dalie64.DcaApp.Reports.Report Report { get => mReport; }

        /// <summary>
        /// True after a successful XML import, false after a failed one and after Clear; Restore
        /// asks for confirmation before proceeding when it is false.
        /// </summary>
        public bool CanRestore {
            get => mCanRestore;
            internal set {
                if (value != mCanRestore) {
                    mCanRestore = value;
                    NotifyPropertyChanged("CanRestore");
                }
            }
        }

        /// <summary>
        /// Internal setter with change-only notification.
        /// </summary>
        public bool CanStopExecution {
            get => mCanStopExecution;
            internal set {
                if (value != mCanStopExecution) {
                    mCanStopExecution = value;
                    NotifyPropertyChanged("CanStopExecution");
                }
            }
        }

        /// <summary>
        /// Private setter: only the device operations in this class toggle it, usually in a finally
        /// block. Several of them restore the value they found on entry instead of clearing it, so
        /// nested calls keep the outer busy state.
        /// </summary>
        public bool IsBusy {
            get => mIsBusy;
            private set {
                if (value != mIsBusy) {
                    mIsBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }
        public bool HasNoTemplates {
            // Each read asks the manager for firmware with a null connection and caches the
            // answer. The result is true only for valid firmware that lacks template support;
            // invalid firmware reports false.
            get => (mFirmware = mChannelManager.GetFirmware(null)).IsValid && !mFirmware.HasTemplates;
        }
        #endregion

        /// <summary>
        /// Gets the timestamp of last input sync
        /// </summary>
        public DateTime? LastInputSync { get; private set; } = null;

        /// <summary>
        /// Created on first use with fixed component names; every Enter, Leave and WriteLine in
        /// this class goes through this single instance.
        /// </summary>
        private Trace Trace {
            get {
                if (mTrace == null) {
                    mTrace = new Diagnostics.Trace("DcaApp", "Dalie64Controller", true);
                }
                return mTrace;
            }
        }

        #region Internal methods
        /// <summary>
        /// The Add*Parameter helpers take one-based indexes: theIndex 1 addresses slot 0. A value
        /// of 0 or above the slot count throws, IndexOutOfRangeException for the arrays and
        /// ArgumentOutOfRangeException for the collections. Only the group variant hands this
        /// wrapper on to AddParameter.
        /// </summary>
        internal Knx.Ets.Sdk.Project.ParameterInstanceRef AddGroupParameter(int theIndex, string theName, Knx.Ets.Sdk.Project.ParameterInstanceRef theParameter) => mGroupItems[theIndex - 1].AddParameter(theName, theParameter, this);

        internal Knx.Ets.Sdk.Project.ParameterInstanceRef AddEcgParameter(int theIndex, string theName, Knx.Ets.Sdk.Project.ParameterInstanceRef theParameter) => mECGItems[theIndex - 1].AddParameter(theName, theParameter, null);

        internal Knx.Ets.Sdk.Project.ParameterInstanceRef AddMdParameter(int theIndex, string theName, Knx.Ets.Sdk.Project.ParameterInstanceRef theParameter) => mMotionDetectorItems[theIndex - 1].AddParameter(theName, theParameter, null);

        internal Knx.Ets.Sdk.Project.ParameterInstanceRef AddPbParameter(int theIndex, string theName, Knx.Ets.Sdk.Project.ParameterInstanceRef theParameter) => mPushButtonItems[theIndex - 1].AddParameter(theName, theParameter, null);

        internal Knx.Ets.Sdk.Project.ParameterInstanceRef AddGiParameter(int theIndex, string theName, Knx.Ets.Sdk.Project.ParameterInstanceRef theParameter) => mGenericInputItems[theIndex - 1].AddParameter(theName, theParameter, null);

        /// <summary>
        /// Templates[theIndex - 1] builds the template list if needed; the parameter replaces the
        /// template's EtsParamMode rather than being added to a set.
        /// </summary>
        internal void AddTemplateParameter(int theIndex, Knx.Ets.Sdk.Project.ParameterInstanceRef theParameter) => this.Templates[theIndex - 1].EtsParamMode = theParameter;

        /// <summary>
        /// Clears all etsItem arrays and dispatch a notifications for uii
        /// </summary>
        internal void Clear() {
            // Returns the wrapper to a blank device in a fixed order. ECG links and FxECGs are
            // reset first, then groups, input instance links and ETS input settings. Last, the
            // scene, effect and template lists are disposed and dropped so their next access
            // creates fresh objects.
            this.InitEcgs();

            foreach (Group item in mGroupItems) {
                item.Init();
            }

            InitDevInputs(true);
            InitEtsInputs();

            if (mSceneItems != null)  //  null is possible during import/clone
            {
                // Each scene is disposed before the list is emptied and the field nulled, so the
                // Scenes getter builds sixteen new scenes on demand.
                foreach (Dalie64.DcaApp.Scenes.Scene item in mSceneItems) {
                    item.Dispose();
                }

                mSceneItems.Clear();
                mSceneItems = null;
            }

            if (mEffectItems != null) //  null is possible during import/clone
            {
                foreach (Dalie64.DcaApp.Effects.Effect item in Effects) {
                    item.Dispose();
                }

                mEffectItems.Clear();
                mEffectItems = null;
            }

            if (mTemplateItems != null) //  null is possible during import/clone
            {
                foreach (Dalie64.DcaApp.Templates.Tpl item in Templates) {
                    item.Dispose();
                }

                mTemplateItems.Clear();
                mTemplateItems = null;
            }

            // Motion detectors are replaced by new MdInput objects after InitEtsInputs has reset
            // the old ones, so bindings holding earlier instances see them removed. Push buttons
            // and generic inputs keep their objects.
            if (mMotionDetectorItems != null) //  null is possible during import/clone
            {
                mMotionDetectorItems.Clear();
                for (int k = 0; k < MdInput.MAX_MD_COUNT; k++) {
                    mMotionDetectorItems.Add(new MdInput(this, k));
                }
            }

            // CanRestore drops because the blank state holds no commissioning data; setting
            // IsInitialized to false only stores the flag and does not run Initialize.
            CanRestore = false;
            IsInitialized = false;
        }

        /// <summary>
        /// Returns the requested device input instance
        /// </summary>
        internal DevInputInstance DevInstance(int theIndex) {
            // Valid indexes run from 0 to MAX_INSTANCE_COUNT - 1. A slot is created on its first
            // request and reused afterwards; anything outside the range yields null instead of
            // throwing.
            if (theIndex >= 0 && theIndex < mDevInputInstances.Length) { // overflow check
                DevInputInstance diTmp = mDevInputInstances[theIndex];

                if (diTmp == null) // create on first access
                {
                    diTmp = new DevInputInstance(theIndex);
                    mDevInputInstances[theIndex] = diTmp;
                }
                return diTmp;
            }
            return null;
        }

        /// <summary>
        /// Lighter reset than InitEcgs: empties the unassigned list and resets each device ECG plus
        /// each ECG's sync data. FxECGs and the ECG change handlers are left untouched.
        /// </summary>
        internal void InitSync() {
            this.UnassignedDeviceECGs.Clear();
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                mDevEcgs[i].Init();
                mECGItems[i].InitSync();
            }
        }

        /// <summary>
        /// clears all ecg arrays and collections and send notifications for uii update
        /// </summary>
        internal void InitEcgs() {
            // Clears both bound ECG lists and resets every ECG and device ECG. The change handler
            // is detached from each ECG before its Init, so changes Init makes do not reach
            // UpdateECGListItems; Initialize and InitFxECGList attach it again.
            UnassignedDeviceECGs.Clear();
            FxECGs.Clear();
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                ECG mine = mECGItems[i];
                mine.OnAfterParameterChanged -= HandleEcg_PropertyChanged;
                mine.Init();
                mDevEcgs[i].Init();
            }
        }

        /// <summary>
        /// Empties DeviceInputs and unlinks every motion detector, push button and generic input
        /// from its instances, passing doNew through. Existing instance objects are reset in place
        /// rather than removed, so DevInstance keeps returning the same objects. Calibration
        /// readiness on motion detectors and the instance counter are cleared too.
        /// </summary>
        internal void InitDevInputs(bool doNew = false) {
            mTotalNumberOfInstances = 0;
            this.DeviceInputs.Clear();
            foreach (MdInput item in mMotionDetectorItems) {
                item.UnlinkInstances(doNew);
                item.CanCalibrate = false;
            }
            foreach (BtnInput item in this.PBs) {
                item.UnlinkInstances(doNew);
            }
            foreach (GenInput item in this.GIs) {
                item.UnlinkInstances(doNew);
            }
            foreach (DevInputInstance item in mDevInputInstances) {
                if (item != null) {
                    item.Init();
                }
            }
        }

        /// <summary>
        /// Resets the settings of every ETS input object without touching instance links; Clear and
        /// the XML import call it right after InitDevInputs.
        /// </summary>
        internal void InitEtsInputs() {
            foreach (MdInput item in mMotionDetectorItems) {
                item.Init();
            }
            foreach (BtnInput item in mPushButtonItems) {
                item.Init();
            }
            foreach (GenInput item in mGenericInputItems) {
                item.Init();
            }
        }

        /// <summary>
        /// Links an ETS ECG to a device ECG; null arguments are ignored. A different device ECG
        /// previously linked to this ETS ECG returns to the unassigned list first. The new device
        /// ECG leaves that list and takes the ETS group index if DevECG.IsValid accepts it after a
        /// byte cast, otherwise GROUP_SINGLE. The ETS ECG is marked PlanAssign, so the change stays
        /// pending until commissioning, and FxECGs is updated.
        /// </summary>
        internal void AssignEcg(ECG theEtsEcg, DevECG theDevEcg) {
            if (theEtsEcg == null || theDevEcg == null) {
                return;
            }

            if (theEtsEcg.DeviceEcg != theDevEcg && theEtsEcg.DeviceEcg != null) {
                this.ListDeviceEcg(theEtsEcg.DeviceEcg);
            }

            Trace.WriteLine("AssignEcg", "link ecg {0} to devEcg {1}", theEtsEcg.Index, theDevEcg.Index);
            this.UnassignedDeviceECGs.Remove(theDevEcg);
            theDevEcg.GroupIndex = DevECG.IsValid((byte)theEtsEcg.GroupIndex) ? theEtsEcg.GroupIndex : Group.GROUP_SINGLE;

            theEtsEcg.DeviceEcg = theDevEcg;
            theEtsEcg.StateFlag = ControllerItem.CommissioningFlag.PlanAssign;
            this.UpdateECGListItems(theEtsEcg);

        }

        /// <summary>
        /// Acts only on a linked ETS ECG. It marks it PlanUnassign, drops the link and sets the
        /// short address to 0xFF. The device ECG's assigned flag is cleared before ListDeviceEcg
        /// puts it back into the unassigned list. FxECGs is refreshed even when the device link was
        /// already null.
        /// </summary>
        internal void UnassignEcg(ECG theEtsEcg) {
            if (theEtsEcg != null && theEtsEcg.IsAssigned) {
                Trace.WriteLine("UnassignEcg", "unlink ecg {0} from devEcg {1}", theEtsEcg.Index, theEtsEcg.ShortAddress);
                var _device = theEtsEcg.DeviceEcg;

                if (_device != null) {

                    theEtsEcg.StateFlag = ControllerItem.CommissioningFlag.PlanUnassign;
                    theEtsEcg.DeviceEcg = null;
                    theEtsEcg.ShortAddress = 0xFF;
                    _device.IsAssigned = false;

                    this.ListDeviceEcg(_device);
                }
                this.UpdateECGListItems(theEtsEcg);
            }
        }

        /// <summary>
        /// Maps a device instance record (input type, index within that type, item reference byte)
        /// to the ETS input object it addresses, or null. theController is set whenever type and
        /// index select a controller, even when no item is found, so callers check the returned
        /// item before using it. Feedback inputs do not resolve.
        /// </summary>
        internal IEtsInput EtsInputInstanceOf(int theType, int theTypeIndex, byte theItemRef, out EtsInputController theController) {
            IEtsInput theItem = null;
            int _index = -1;
            theController = null;

            // Motion detectors are only considered when a controller exists at that index and has
            // sensors assigned; otherwise _index stays -1 and the result is null.
            if (theType == EtsInputController.ETS_INPUT_MD) {
                if (this.MDs.Count > theTypeIndex) {
                    theController = this.MDs[theTypeIndex];
                    if (theController != null && this.MDs[theTypeIndex].SensorsAvailable != MdInput.MdType.NotAssigned) {
                        // The low nibble of theItemRef picks the sensor kind and the high nibble
                        // the sensor number. A zero low nibble means presence, unless the detector
                        // is brightness only. Any other low nibble means brightness, unless it is
                        // motion only. Numbers past the count wrap modulo the count, or become 0
                        // when the count is 0.
                        if ((theItemRef & 0x0F) == 0) {
                            if (this.MDs[theTypeIndex].SensorsAvailable != MdInput.MdType.BrightnessOnly) {
                                _index = (theItemRef & 0xF0) >> 4;
                                if (_index >= this.MDs[theTypeIndex].NumberOfPresence) {
                                    _index = (this.MDs[theTypeIndex].NumberOfPresence == 0) ? 0 : _index % this.MDs[theTypeIndex].NumberOfPresence;
                                }
                            }
                        } else {
                            if (this.MDs[theTypeIndex].SensorsAvailable != MdInput.MdType.MotionOnly) {
                                // Brightness entries follow all presence entries in InputItems.
                                // For theItemRef 0x31 with 2 presence and 2 brightness sensors:
                                // high nibble 3, 3 % 2 = 1, plus 2 presence entries gives item 3.
                                _index = (theItemRef & 0xF0) >> 4;
                                if (_index >= this.MDs[theTypeIndex].NumberOfBrightness) {
                                    _index = (this.MDs[theTypeIndex].NumberOfBrightness == 0) ? 0 : _index % this.MDs[theTypeIndex].NumberOfBrightness;
                                }
                                _index += this.MDs[theTypeIndex].NumberOfPresence;
                            }
                        }
                    }
                }
            }
            else if (theType == EtsInputController.ETS_INPUT_PB) {
                if (this.PBs.Count > theTypeIndex) {
                    theController = this.PBs[theTypeIndex];
                    // For push buttons with one instance the low nibble is the item index. With
                    // more instances the index is instances × low nibble + high nibble: theItemRef
                    // 0x13 with 2 instances gives 2 × 3 + 1 = 7.
                    _index = theItemRef & 0x0F;
                    if (theController.NumberOfInstances > 1) {
                        int _btnIndex = (theItemRef & 0xF0) >> 4;
                        _index = theController.NumberOfInstances * _index + _btnIndex;
                    }
                }
            }
            else if (theType == EtsInputController.ETS_INPUT_GI) {
                if (this.GIs.Count > theTypeIndex) {
                    theController = this.GIs[theTypeIndex];
                    // Generic inputs use the whole byte modulo the instance count: theItemRef 5
                    // with 3 instances gives item 2, and zero instances give item 0.
                    _index = theController.NumberOfInstances == 0 ? 0 : theItemRef % theController.NumberOfInstances;
                }
            }
            else if (theType == EtsInputController.ETS_INPUT_FB) {
                // Ets item cannot be found at this time. Createt therefore a special ets object for feedback controller
                // this is not working at this time because ets does not support to withe parameter instance variables
            }

            if (theController != null) {
                // A negative index (sensor kind not available) or one past the end of InputItems
                // leaves the result null.
                if (_index >= 0 && theController.InputItems.Count > _index)
                    theItem = theController.InputItems[_index];
            }
            return theItem;
        }

        internal IEtsInput LinkedInstanceOf(DevInputInstance theDeviceInputInstance) {
            IEtsInput theEtsInput = null;
            // Returns the linked ETS input only when the instance number is below
            // MAX_INSTANCE_VAL; a null instance or a higher number gives null.
            if (theDeviceInputInstance != null && theDeviceInputInstance.InstanceNumber < DevInputInstance.MAX_INSTANCE_VAL) {
                theEtsInput = theDeviceInputInstance.LinkedItem;
            }
            return theEtsInput;
        }

        internal void ListDeviceEcg(DevECG theItem) {
            // Sets GROUP_UNASSIGNED, inserts the device ECG at its sorted place in the unassigned
            // list through Utils.SortedInsert, and raises a CanDownload notification so bindings
            // re-query it.
            theItem.GroupIndex = Group.GROUP_UNASSIGNED;
            Utils.SortedInsert(this.UnassignedDeviceECGs, theItem);
            this.NotifyPropertyChanged("CanDownload");
        }

        internal void DeleteDeviceECG(DevECG theItem) {
            // Marks the device ECG missing, clears its ETS index and drops it from the unassigned
            // list; unlike ListDeviceEcg it is listed nowhere afterwards.
            theItem.GroupIndex = Group.GROUP_MISSING;
            theItem.EtsIndex = DevECG.UNASSIGNED_ADDR;
            this.UnassignedDeviceECGs.Remove(theItem);
            this.NotifyPropertyChanged("CanDownload");
        }

        internal void UpdateECGListItems(ECG theEcg) {
            // The lock makes the call a no-op, notification included, while InitFxECGList rebuilds
            // the list and while this method itself runs, so nested updates cannot recurse. ECGs
            // with a group index below GROUP_SINGLE or of type 129 are removed; others are
            // inserted once in sorted position.
            if (mFxListLocked == false) {
                mFxListLocked = true;
                if (theEcg.GroupIndex < Group.GROUP_SINGLE || theEcg.Type == 129) {
                    FxECGs.Remove(theEcg);
                }
                else if (!FxECGs.Contains(theEcg)) {
                    Utils.SortedInsert(FxECGs, theEcg);
                }
                mFxListLocked = false;

                NotifyPropertyChanged("FxECGs");
            }
        }
        #endregion

        #region Implements interface IDisposable
        /// <summary>
        /// Dispose of this class or derived instance
        /// </summary>
        public override void Dispose() {
            // Runs once. PersistData comes first, while the collections still hold data, and it
            // persists only if initialized. Lists are then cleared, contained objects disposed and
            // references set to null, with base.Dispose last. Afterwards the Initialize variants
            // throw and the wrapper must not be used further.
            if (mIsDisposed == false) {
                mIsDisposed = true;

                PersistData();

                if (UnassignedDeviceECGs != null) {
                    UnassignedDeviceECGs.Clear();
                    UnassignedDeviceECGs = null;
                }

                if (mMotionDetectorItems != null) {
                    foreach (MdInput item in mMotionDetectorItems) {
                        item.Dispose();
                    }
                    mMotionDetectorItems.Clear();
                    mMotionDetectorItems = null;
                }

                if (mPushButtonItems != null) {
                    foreach (BtnInput item in mPushButtonItems) {
                        item.Dispose();
                    }
                    mPushButtonItems.Clear();
                    mPushButtonItems = null;
                }

                if (mGenericInputItems != null) {
                    foreach (GenInput item in mGenericInputItems) {
                        item.Dispose();
                    }
                    mGenericInputItems.Clear();
                    mGenericInputItems = null;
                }

                if (DeviceInputs != null) {
                    DeviceInputs.Clear();
                    DeviceInputs = null;
                }

                if (mDevInputs != null) {
                    for (int i = 0; i < mDevInputs.Length; i++) {
                        if (mDevInputs[i] != null) {
                            mDevInputs[i].Dispose();
                            mDevInputs[i] = null;
                        }
                    }
                    mDevInputs = null;
                }

                if (mDevEcgs != null) {
                    for (int i = 0; i < mDevEcgs.Length; i++) {
                        mDevEcgs[i].Dispose();
                        mDevEcgs[i] = null;
                    }
                    mDevEcgs = null;
                }

                if (mECGItems != null) {
                    for (int i = 0; i < mECGItems.Length; i++) {
                        mECGItems[i].Dispose();
                        mECGItems[i] = null;
                    }
                    mECGItems = null;
                }

                if (mGroupItems != null) {
                    for (int i = 0; i < mGroupItems.Length; i++) {
                        mGroupItems[i].Dispose();
                        mGroupItems[i] = null;
                    }
                    mGroupItems = null;
                }

                base.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Clears all assignments (used by export as xml data function)
        /// </summary>
        public void Initialize() {
            // Throws once disposed. Resets ECG links, then attaches the change handler to every
            // ECG, removing it first so it is attached only once. Every ECG is added to FxECGs,
            // without the group and type filter InitFxECGList applies. The IsInitialized setter
            // calls this for a wrapper that has no loaded XML.
            if (mIsDisposed) {
                throw new InvalidOperationException(XmlLangDictionary.Get("ERR_NO_DEVICE", "Device is already disposed."));
            }

            InitEcgs();
            foreach (ECG item in mECGItems) {
                item.OnAfterParameterChanged -= HandleEcg_PropertyChanged;
                item.OnAfterParameterChanged += HandleEcg_PropertyChanged;
                FxECGs.Add(item);
            }
        }

        /// <summary>
        /// Checks if the given type token is accepted
        /// </summary>
        /// <param name="theType">the type token to check</param>
        public static bool IsAcceptedType(string theType) {
            // Exact, case-sensitive match against the legacy tokens only; the current
            // XML_ATTR_TYPTOKEN is not in that list, and a null argument returns false.
            for (int i = 0; i < ACCEPTED_TYPTOKENS.Length; i++) {
                if (ACCEPTED_TYPTOKENS[i].Equals(theType)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Initializes all assignments with the given xml data
        /// </summary>
        /// <param name="xmlNode">the root node</param>
        /// <param name="theIndicator">the progress interface</param>
        public void Initialize(XmlNode xmlNode, IProgressIndicator theIndicator) {
            // Passes the current type token, so the input sections of the blob are read.
            Initialize(xmlNode, theIndicator, XML_ATTR_TYPTOKEN);
        }

        /// <summary>
        /// Imports a current-format blob in dependency order: manager counts, groups, device ECGs,
        /// ETS ECGs with reconciled states, FxECGs, then inputs, effects, scenes and templates.
        /// theType decides whether input sections are read or defaulted. A wrong root name returns
        /// unchanged. An exception shows a message and leaves CanRestore false, and mBlobLoaded
        /// ends true either way.
        /// </summary>
        public void Initialize(XmlNode xmlNode, IProgressIndicator theIndicator, string theType) {
            if (mIsDisposed) {
                throw new InvalidOperationException(XmlLangDictionary.Get("ERR_NO_DEVICE", "Device is already disposed."));
            }

            // This return happens before the try, so mBlobLoaded keeps its previous value.
            if (xmlNode == null || xmlNode.Name != XML_ROOTNAME) {
                return;
            }

            try {
                // theIndicator is dereferenced without a check and must not be null.
                theIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_INITIALIZE_OBJECTS", "Initialize Objects"));
                XmlAttribute attr = xmlNode.Attributes[XML_ATTR_CANRESTORE];
                XmlElement nlst;
                bool canRestore;
                if (attr != null && attr.Value != null) {
                    bool.TryParse(attr.Value, out canRestore);
                }

                // getting boundaries to map device indices correctly
                attr = xmlNode.Attributes[XML_ATTR_NUMECGS];
                // Missing or non-numeric attributes leave the manager's current counts as they
                // are.
                if (attr != null && attr.Value != null) {
                    if (long.TryParse(attr.Value, out long _ecgs)) {
                        mChannelManager.SetNumOfEcg(_ecgs);
                    }
                }
                attr = xmlNode.Attributes[XML_ATTR_NUMMDS];
                if (attr != null && attr.Value != null) {
                    if (long.TryParse(attr.Value, out long _mds)) {
                        mChannelManager.SetNumOfMd(_mds);
                    }
                }

                // Resetting the ECGs also detaches their change handler; InitFxECGList below
                // attaches it again once all ECGs are loaded.
                InitEcgs();

                // Groups
                nlst = xmlNode[XML_NODE_GROUPS];
                if (nlst != null) {
                    // A child must carry an index attribute that parses to an integer inside the
                    // target range; anything else is skipped silently. xmlNode[name] returns the
                    // first child element with that name, so section order in the file does not
                    // matter.
                    foreach (XmlElement item in nlst.ChildNodes) {
                        XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < Groups.Length && id >= 0) {
                            Groups[id].InitWithXml(this, item);
                        }
                    }
                }
                theIndicator.ShowProgress(20, null);

                // ECG Devices that are not assigned to any group
                // to match with merged Ets Project
                nlst = xmlNode[XML_NODE_DEVECGS];
                if (nlst != null) {
                    foreach (XmlElement item in nlst.ChildNodes) {
                        XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < DevECG.MAX_ECG_COUNT && id >= 0) {
                            DevECG _devEcg = mDevEcgs[id];
                            // Device ECGs are loaded before the ETS ECGs that refer to them. Those
                            // that come back with GROUP_UNASSIGNED are appended in XML order, not
                            // sorted as ListDeviceEcg would do.
                            _devEcg.InitWithXml(this, item);
                            if (_devEcg.GroupIndex == Group.GROUP_UNASSIGNED) {
                                UnassignedDeviceECGs.Add(_devEcg);
                            }
                        }
                    }
                }
                theIndicator.ShowProgress(30, null);

                // ECGs (Ets Channels)
                nlst = xmlNode[XML_NODE_ECGS];
                if (nlst != null) {
                    foreach (XmlElement _item in nlst.ChildNodes) {
                        XmlAttribute _attr = _item.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int _id) && _id < ECGs.Length && _id >= 0) {
                            // update ecg
                            ECG _ecg = ECGs[_id];
                            // After loading, the saved commissioning state is checked against the
                            // links that were actually restored.
                            _ecg.InitWithXml(this, _item);

                            // match original device on commissioning state assigned
                            if (_ecg.StateFlag == ControllerItem.CommissioningFlag.Assigned) {
                                // An Assigned ECG loses that state if it is unlinked, if its short
                                // address differs from its device ECG's index, or if that device
                                // ECG sits in a group above GROUP_SINGLE. It becomes NotAssigned
                                // when it has a type (Type >= 0) and a group index up to
                                // GROUP_SINGLE, otherwise NotPresent.
                                if (!_ecg.IsAssigned || _ecg.ShortAddress != _ecg.DeviceEcg.Index || _ecg.DeviceEcg.GroupIndex > Group.GROUP_SINGLE) {
                                    _ecg.StateFlag = (_ecg.Type >= 0 && _ecg.GroupIndex <= Group.GROUP_SINGLE) ? ControllerItem.CommissioningFlag.NotAssigned : ControllerItem.CommissioningFlag.NotPresent;
                                }
                            }
                            else if (_ecg.StateFlag == ControllerItem.CommissioningFlag.NotPresent) {
                                // A NotPresent ECG that has a type comes back as Unassigned while
                                // still linked, or NotAssigned when not linked.
                                if (_ecg.Type >= 0) {
                                    _ecg.StateFlag = _ecg.IsAssigned ? ControllerItem.CommissioningFlag.Unassigned : ControllerItem.CommissioningFlag.NotAssigned;
                                }
                            }
                            else if (_ecg.StateFlag != ControllerItem.CommissioningFlag.NotAssigned && _ecg.Type < 0) {
                                // Any other state except NotAssigned turns into NotPresent when
                                // the ECG has no type.
                                _ecg.StateFlag = ControllerItem.CommissioningFlag.NotPresent;
                            }

                            if (_ecg.IsAssigned && _ecg.StateFlag == ControllerItem.CommissioningFlag.Assigned) {
                                // An ECG still Assigned becomes PlanAssign if its group, short
                                // address or ETS index disagrees with its device ECG, so the next
                                // commissioning rewrites it.
                                if (_ecg.GroupIndex != _ecg.DeviceEcg.GroupIndex || _ecg.ShortAddress != _ecg.DeviceEcg.Index || _ecg.Index != _ecg.DeviceEcg.EtsIndex) {
                                    _ecg.StateFlag = ControllerItem.CommissioningFlag.PlanAssign;
                                }
                            }
                        }
                    }
                }
                // One notification covers every group changed by the loops above.
                NotifyPropertyChanged("Groups");
                theIndicator.ShowProgress(40, null);
                // Rebuilds FxECGs from the loaded group and type data without a notification and
                // reattaches the ECG change handler.
                InitFxECGList(false);
                theIndicator.ShowProgress(50, null);


                // Inputs and every device input are reset before reading, so inputs that the blob
                // does not mention end up in their default state.
                InitDevInputs(true);
                InitEtsInputs();

                foreach (DevInput item in mDevInputs) {
                    if (item != null) {
                        item.Init();
                    }
                }

                // Only the current token reads the motion detector, push button, generic input and
                // device input sections. Any other token keeps the defaults, gives every ETS input
                // its initial properties and notifies the three lists.
                if (XML_ATTR_TYPTOKEN.Equals(theType)) {
                    #region MDs
                    nlst = xmlNode[XML_NODE_MDS];
                    if (nlst != null) {
                        foreach (XmlElement item in nlst.ChildNodes) {
                            // Each entry has its own try/catch, so one faulty entry is skipped and
                            // the rest still load.
                            try {
                                XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                                if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < MdInput.MAX_MD_COUNT && id >= 0) {
                                    mMotionDetectorItems[id].InitWithXml(this, item);
                                }
                            }
                            catch { continue; }
                        }
                    }
                    #endregion

                    #region Pbs
                    nlst = xmlNode[XML_NODE_PBS];
                    // Push button and generic input sections are read only under the same manager
                    // switches Serialize checks when writing them.
                    if (nlst != null && this.ChannelManager.EnablePushButtons) {
                        foreach (XmlElement item in nlst.ChildNodes) {
                            try {
                                XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                                if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int _id) && _id < BtnInput.MAX_BTN_COUNT && _id >= 0) {
                                    mPushButtonItems[_id].InitWithXml(this, item);
                                }
                            }
                            catch { continue; }
                        }
                    }
                    #endregion

                    #region Gis
                    nlst = xmlNode[XML_NODE_GIS];
                    if (nlst != null && !this.ChannelManager.DisableGenericInputs) {
                        foreach (XmlElement item in nlst.ChildNodes) {
                            try {
                                XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                                if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int _id) && _id < GenInput.MAX_GI_COUNT && _id >= 0) {
                                    mGenericInputItems[_id].InitWithXml(this, item);
                                }
                            }
                            catch { continue; }
                        }
                    }
                    #endregion

                    #region Inputs
                    nlst = xmlNode[XML_NODE_INPUTS];
                    if (nlst != null) {
                        foreach (XmlElement item in nlst.ChildNodes) {
                            try {
                                XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                                if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int _id) && _id < mDevInputs.Length && _id >= 0) {
                                    DevInput devItem = mDevInputs[_id];
                                    devItem.InitWithXml(this, item);
                                    // Only inputs that come back with instances are listed in
                                    // DeviceInputs; the others keep their loaded data but stay out
                                    // of the bound list.
                                    if (devItem.HasInstances) {
                                        DeviceInputs.Add(devItem);
                                    }
                                    continue;
                                }
                            }
                            catch { continue; }
                        }
                    }
                    #endregion
                }
                else {
                    foreach (MdInput item in MDs) {
                        item.InitProperties();
                    }
                    foreach (BtnInput item in PBs) {
                        item.InitProperties();
                    }
                    foreach (GenInput item in GIs) {
                        item.InitProperties();
                    }

                    NotifyPropertyChanged("MDs");
                    NotifyPropertyChanged("GIs");
                    NotifyPropertyChanged("PBs");
                }
                #region Effects
                nlst = xmlNode[XML_NODE_EFFECTS];
                if (nlst != null) {
                    foreach (XmlElement item in nlst.ChildNodes) {
                        try {
                            XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                            // Accessing Effects builds the list if Clear dropped it. The dirty
                            // flag goes straight to the field, because the setter ignores changes
                            // until initialized and would also notify.
                            if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < Effects.Count && id >= 0) {
                                Effects[id].InitWithXml(this, item);
                                if (Effects[id].IsDirty && !mHasDirtyEffect) {
                                    mHasDirtyEffect = true;
                                }
                            }
                        }
                        catch {
                            continue;
                        }
                    }
                }
                #endregion
                theIndicator.ShowProgress(60, null);

                #region Scenes
                nlst = xmlNode[XML_NODE_SCENES];
                if (nlst != null) {
                    foreach (XmlElement item in nlst.ChildNodes) {
                        try {
                            XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < Scenes.Count && id >= 0) {
                                Scenes[id].InitWithXml(this, item);
                                if (Scenes[id].IsDirty && !mHasDirtyScene) {
                                    mHasDirtyScene = true;
                                }
                            }
                        }
                        catch {
                            continue;
                        }
                    }
                    // The active scene is reset to the first entry only when the file has a scenes
                    // section. The explicit notification below fires even if that scene was
                    // already active and the setter stayed silent.
                    if (mSceneItems != null && mSceneItems.Count > 0) {
                        ActiveScene = mSceneItems[0];
                        NotifyPropertyChanged("ActiveScene");
                    }
                }
                #endregion
                theIndicator.ShowProgress(70, null);

                #region Templates
                nlst = xmlNode[XML_NODE_TEMPLATES];
                if (nlst != null) {
                    foreach (XmlElement item in nlst.ChildNodes) {
                        try {
                            XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < MAX_TEMPLATES && id >= 0) {
                                Templates[id].InitWithXml(this, item);
                                if (Templates[id].IsDirty && !mHasDirtyTemplate) {
                                    mHasDirtyTemplate = true;
                                }
                            }
                        }
                        catch {
                            continue;
                        }
                    }
                }
                // The active template is reset to the first entry whether or not the file had a
                // templates section.
                if (mTemplateItems != null && mTemplateItems.Count > 0) {
                    ActiveTemplate = mTemplateItems[0];
                    NotifyPropertyChanged("ActiveTemplate");
                }
                #endregion
                // Marks the loaded data as usable by Restore without a confirmation prompt.
                CanRestore = true;
            }
            catch (Exception _ex) {
                // An exception here ends the import; items loaded so far stay in place and
                // CanRestore is set false.
                theIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Fatal Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                CanRestore = false;
            }
            finally {
                // Set even after a failure so a later IsInitialized change does not wipe the
                // partly loaded data through the parameterless Initialize.
                mBlobLoaded = true;
            }
        }

        /// <summary>
        /// ECG change handler that keeps FxECGs in step with an ECG's group and type; it returns
        /// true for every call.
        /// </summary>
        private bool HandleEcg_PropertyChanged(object sender, EventArgs e) {
            UpdateECGListItems(sender as ECG);
            return true;
        }

        /// <summary>
        /// Rebuilds FxECGs under the list lock, so handler calls raised meanwhile are ignored. Each
        /// ECG gets the handler once, removed then added. It joins the list, in array order, only
        /// with a group index of GROUP_SINGLE or more and a type other than 129.
        /// </summary>
        private void InitFxECGList(bool doNotify = false) {
            mFxListLocked = true;
            FxECGs.Clear();
            foreach (ECG item in mECGItems) {
                item.OnAfterParameterChanged -= HandleEcg_PropertyChanged;
                item.OnAfterParameterChanged += HandleEcg_PropertyChanged;
                if (item.GroupIndex >= Group.GROUP_SINGLE && item.Type != 129) {
                    FxECGs.Add(item);
                }
            }
            mFxListLocked = false;
            if (doNotify) {
                this.NotifyPropertyChanged("FxECGs");
            }
        }


        /// <summary>
        /// Loads Dali2Ets basically used by dali/dali2ets plugin to restore older file formats
        /// </summary>
        /// <param name="xmlNode">Root element</param>
        /// <param name="theIndicator">The progress indicator object</param>
        public void InitWithOldXml(XmlNode xmlNode, IProgressIndicator theIndicator) {
            // Imports the older format, whose root is Dalie64Controller and whose sections are
            // Groups, ETSECGs, Effects, Scenes and Templates; it has no input sections. CanRestore
            // is false while loading and set to true only on success. Unlike Initialize, this path
            // leaves mBlobLoaded and the dirty flags alone.
            if (mIsDisposed) {
                throw new InvalidOperationException(XmlLangDictionary.Get("ERR_NO_DEVICE", "Device is already disposed."));
            }

            if (xmlNode == null || xmlNode.Name != "Dalie64Controller") {
                return;
            }

            try {
                theIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_INITIALIZE_OBJECTS", "Initialize Objects"));
                CanRestore = false;

                InitEcgs();

                XmlElement nlst = xmlNode["Groups"];
                if (nlst != null) {
                    foreach (XmlElement item in nlst.ChildNodes) {

                        XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < Groups.Length && id >= 0) {
                            Groups[id].InitWithXml(this, item);
                        }
                    }
                }
                theIndicator.ShowProgress(20, null);

                nlst = xmlNode["ETSECGs"];
                if (nlst != null) {
                    foreach (XmlElement item in nlst.ChildNodes) {
                        XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < ECGs.Length && id >= 0) {
                            ECG etsEcg = ECGs[id];
                            // Each old ETS ECG record is checked against its linked device ECG. If
                            // the device ECG points back but is missing, both sides are unlinked
                            // and the ECG becomes NotPresent. If it points back but sits in
                            // another group, the ECG leaves its group. A device ECG pointing at
                            // another ETS ECG is dropped from this one, which is marked Backup.
                            etsEcg.InitWithOldXml(this, item);
                            if (etsEcg.IsAssigned) {
                                DevECG devEcg = etsEcg.DeviceEcg;
                                if (devEcg.EtsIndex == etsEcg.Index) {
                                    if (devEcg.GroupIndex == Group.GROUP_MISSING) {
                                        etsEcg.DeviceEcg = null;
                                        etsEcg.StateFlag = ControllerItem.CommissioningFlag.NotPresent;
                                        devEcg.EtsIndex = DevECG.UNASSIGNED_ADDR;
                                    }
                                    else if (devEcg.GroupIndex != etsEcg.GroupIndex && etsEcg.HasGroup) {
                                        etsEcg.UnlinkGroup();
                                    }
                                }
                                else {
                                    etsEcg.DeviceEcg = null;
                                    etsEcg.StateFlag = ControllerItem.CommissioningFlag.Backup;
                                }
                            }
                        }
                    }
                }
                // Existing device ECGs without a group are listed afterwards in array order.
                foreach (DevECG item in mDevEcgs) {
                    if (item.Exists && item.GroupIndex == Group.GROUP_UNASSIGNED) {
                        UnassignedDeviceECGs.Add(item);
                    }
                }
                NotifyPropertyChanged("Groups");
                theIndicator.ShowProgress(40, null);

                #region Effects
                nlst = xmlNode["Effects"];
                if (nlst != null) {
                    foreach (XmlElement item in nlst.ChildNodes) {
                        try {
                            XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < Effects.Count && id >= 0) {
                                Effects[id].InitWithOldXml(this, item);
                            }
                        }
                        catch {
                            continue;
                        }
                    }
                }
                #endregion
                theIndicator.ShowProgress(60, null);

                #region Scenes
                nlst = xmlNode["Scenes"];
                if (nlst != null) {
                    foreach (XmlElement item in nlst.ChildNodes) {
                        try {
                            XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < Scenes.Count && id >= 0) {
                                Scenes[id].InitWithOldXml(this, item);
                            }
                        }
                        catch {
                            continue;
                        }
                    }
                    if (mSceneItems != null && mSceneItems.Count > 0) {
                        ActiveScene = mSceneItems[0];
                        NotifyPropertyChanged("ActiveScene");
                    }
                }
                #endregion
                theIndicator.ShowProgress(70, null);

                #region Templates
                nlst = xmlNode["Templates"];
                if (nlst != null) {
                    foreach (XmlElement item in nlst.ChildNodes) {
                        try {
                            XmlAttribute _attr = item.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (_attr != null && !string.IsNullOrEmpty(_attr.Value) && int.TryParse(_attr.Value, out int id) && id < MAX_TEMPLATES && id >= 0) {
                                // Templates in the old format are read with the current
                                // InitWithXml reader, unlike effects and scenes.
                                Templates[id].InitWithXml(this, item);
                            }
                        }
                        catch {
                            continue;
                        }
                    }
                }
                if (mTemplateItems != null && mTemplateItems.Count > 0) {
                    ActiveTemplate = mTemplateItems[0];
                    NotifyPropertyChanged("ActiveTemplate");
                }
                #endregion
                CanRestore = true;
            }
            catch (Exception ex) {
                // Errors are shown in a message box; CanRestore keeps false, as set at the start
                // of the import.
                theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Fatal Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Send a fire and forget command to device
        /// </summary>
        public bool SendCommand(CommandProp theCommand, DeviceConnection theConnection = null) {
            // With no connection given, a connection for this device is opened for this one
            // command and disposed afterwards; a supplied connection is used and left open.
            if (theConnection == null) {
                bool _result = false;
                using (DeviceConnection _connection = mChannelManager.GetConnection(this.ObjIndex, true)) {
                    _result = SendCommand(theCommand, _connection, null);
                }
                return _result;
            }
            return SendCommand(theCommand, theConnection, null);
        }

        /// <summary>
        /// Send a fire and forget command to device
        /// </summary>
        public bool SendCommand(CommandProp theCommand, DeviceConnection theConnection, Func<DeviceConnection, bool> theAction) {
            // NoCommand or a null connection returns false without writing. The struct is
            // serialized by Utils.ToByteArray and written as one element of the command property.
            // theAction runs only after a successful write, and its result becomes the return
            // value.
            if (theCommand.Cmd != DeviceCommand.NoCommand && theConnection != null) {
                byte[] bytes = Utils.ToByteArray(theCommand);
                if (theConnection.WriteProperty(PropertyType.PropertyTypeCommand, bytes, 1)) {
                    return theAction == null || theAction.Invoke(theConnection);
                }
            }
            return false;
        }

        /// <summary>
        /// Send a fire and forget command to device
        /// </summary>
        public bool SendCommand(CommandExtProp theCommand, DeviceConnection theConnection) {
            // Extended commands are written to the extended command property as one element;
            // NoCommand or a null connection returns false.
            if (theCommand.CmdFunc != DeviceExtCommand.NoCommand && theConnection != null) {
                byte[] bytes = Utils.ToByteArray(theCommand);
                if (theConnection.WriteProperty(PropertyType.PropertyTypeExtCommand, bytes, 1)) {
                    return true;
                }
            }
            return false;
        }

        public bool SendCommand(MemoryBankCmd theCommand, DeviceConnection theConnection) {
            // Memory bank commands share the extended command property and are rejected only when
            // their function is NoCommand.
            if (theCommand.CmdFunc != DeviceExtCommand.NoCommand && theConnection != null) {
                byte[] bytes = Utils.ToByteArray(theCommand);
                if (theConnection.WriteProperty(PropertyType.PropertyTypeExtCommand, bytes, 1)) {
                    return true;
                }
            }
            return false;
        }

        public bool SendCommand(CalibrationCmd theCommand, DeviceConnection theConnection) {
            // Only the SaveCalibration function is accepted; any other calibration command returns
            // false without writing.
            if (theCommand.CmdFunc == DeviceExtCommand.SaveCalibration && theConnection != null) {
                byte[] bytes = Utils.ToByteArray(theCommand);
                if (theConnection.WriteProperty(PropertyType.PropertyTypeExtCommand, bytes, 1)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Polls the command property until its first byte is 0 or 0xFF, or the timeout passes. A
        /// timeout of 0 means 120 seconds with a 5-second poll. Otherwise the poll delay is the
        /// timeout capped at 5 seconds: 180 gives 5000 ms and 3 gives 3000 ms. True only for 0;
        /// theResult is null after a timeout but keeps a 0xFF answer, which EasyReplace inspects.
        /// </summary>
        public bool WaitForResult(DeviceConnection theConnection, int theTimeoutSeconds, IProgressIndicator theProgressIndicator, out byte[] theResult, string theMessage = null) {
            byte[] bytes = null;
            DateTime _startTime = DateTime.Now;
            TimeSpan _timeOut = new TimeSpan(0, 0, theTimeoutSeconds == 0 ? 120 : theTimeoutSeconds);
            int _delay = Math.Min(5000, (theTimeoutSeconds == 0 ? 5 : theTimeoutSeconds) * 1000);
            // Progress starts at 60 and grows by 5 per poll with no upper cap.
            int _progress = 60;
            try {
                IsBusy = true;
                while (bytes == null || (bytes[0] != 0xFF && bytes[0] != 0)) {
                    theProgressIndicator.ShowProgress(_progress, null);
                    _progress += 5;
                    System.Threading.Thread.Sleep(_delay);
                    bytes = theConnection.ReadProperty(PropertyType.PropertyTypeCommand, 1);
                    // theMessage is a format string whose {0} and {1} receive the second and third
                    // answer bytes, so a non-null answer must hold at least three bytes.
                    if (!string.IsNullOrEmpty(theMessage) && bytes != null) {
                        theProgressIndicator.ShowProgress(_progress, string.Format(theMessage, bytes[1].ToString(), bytes[2].ToString()));
                    }
                    // The timeout check runs after each read, so an answer read at or after the
                    // limit is replaced by null and counts as a timeout.
                    if (DateTime.Now.Subtract(_startTime) >= _timeOut) {
                        bytes = null;
                        break;
                    }
                }
            }
            finally {
                // IsBusy ends false whatever its value was on entry.
                IsBusy = false;
            }
            theResult = bytes;
            return (bytes != null && bytes[0] == 0);
        }

        /// <summary>
        /// Same polling as WaitForResult, with the answer bytes discarded.
        /// </summary>
        public bool WaitForAnswer(DeviceConnection theConnection, int theTimeoutSeconds, IProgressIndicator theProgressIndicator, string theMessage = null) => WaitForResult(theConnection, theTimeoutSeconds, theProgressIndicator, out _, theMessage);

        /// <summary>
        /// Variant for extended commands: polls that property once per second and accepts a null
        /// indicator. It has no default timeout, so 0 seconds ends after the first poll with a
        /// false result.
        /// </summary>
        public bool WaitForExtAnswer(DeviceConnection theConnection, int theTimeoutSeconds, IProgressIndicator theProgressIndicator, out byte[] theResult, string theMessage) {
            byte[] bytes = null;
            DateTime _startTime = DateTime.Now;
            TimeSpan _timeOut = new TimeSpan(0, 0, theTimeoutSeconds);
            int _progress = 60;
            try {
                IsBusy = true;
                while (bytes == null || (bytes[0] != 0xFF && bytes[0] != 0)) {
                    if (theProgressIndicator != null) {
                        theProgressIndicator.ShowProgress(_progress, null);
                    }
                    _progress += 5;
                    System.Threading.Thread.Sleep(1000);
                    bytes = theConnection.ReadProperty(PropertyType.PropertyTypeExtCommand, 1);
                    if (!string.IsNullOrEmpty(theMessage) && theProgressIndicator != null && bytes != null) {
                        theProgressIndicator.ShowProgress(_progress, string.Format(theMessage, bytes[1].ToString(), bytes[2].ToString()));
                    }
                    if (DateTime.Now.Subtract(_startTime) >= _timeOut) {
                        bytes = null;
                        break;
                    }
                }
            }
            finally {
                IsBusy = false;
            }
            theResult = bytes;
            return (bytes != null && bytes[0] == 0);
        }

        /// <summary>
        /// Write the ecg property table to device parameter
        /// </summary>
        public void WriteEcgPropTable(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            // Packs each device ECG's property bytes back to back into a buffer sized for the
            // whole table. A MemoryStream over an existing array cannot grow, so a larger total
            // makes Write throw, and a smaller one leaves zeros at the end. The table is written
            // in one call of MAX_ECG_COUNT elements.
            theProgressIndicator.ShowProgress(10, Localization.XmlLangDictionary.Get("PROGRESS_WRITE_ECG", "Writing ECG property table..."));

            byte[] devEcgBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Prop)];
            using (MemoryStream _stream = new MemoryStream(devEcgBits)) {
                foreach (DevECG _item in mDevEcgs) {
                    byte[] _bytes = _item.ToPropertyBytes();
                    _stream.Write(_bytes, 0, _bytes.Length);
                }
            }
            theConnection.WriteProperty(PropertyType.PropertyTypeEVG_Prop, devEcgBits, DevECG.MAX_ECG_COUNT);
        }

        /// <summary>
        /// An empty input slot is written as one record of 0xFF bytes so that later records keep
        /// their positions in the table.
        /// </summary>
        public void WriteInputPropTable(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            theProgressIndicator.ShowProgress(10, Localization.XmlLangDictionary.Get("PROGRESS_WRITE_INPUT", "Writing Input property table..."));

            byte[] devInputBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeInputTable)];
            using (MemoryStream _stream = new MemoryStream(devInputBits)) {
                foreach (DevInput _item in mDevInputs) {
                    if (_item != null) {
                        byte[] _bytes = _item.ToPropertyBytes();
                        _stream.Write(_bytes, 0, _bytes.Length);
                    }
                    else {
                        for (int _num = 0; _num < DeviceConnection.ByteCount(PropertyType.PropertyTypeInputTable); _num++) {
                            _stream.WriteByte(0xFF);
                        }
                    }
                }
            }
            theConnection.WriteProperty(PropertyType.PropertyTypeInputTable, devInputBits, (ushort)mDevInputs.Length);
        }

        /// <summary>
        /// Write instance properties of all device inputs to device
        /// </summary>
        public void WriteInstancePropTable(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            // For each listed input with instances, the instance records go to the one-based
            // position StartIndex + 1. They are written only when the byte count equals
            // NumberOfInstances records exactly; other inputs are skipped silently.
            theProgressIndicator.ShowProgress(10, Localization.XmlLangDictionary.Get("PROGRESS_WRITE_INSTANCES", "Writing input instances property table..."));

            foreach (DevInput _item in DeviceInputs) {
                if (_item.NumberOfInstances > 0) {
                    byte[] _bytes = _item.InstancePropertiesToByteArray();
                    if (_bytes != null && _bytes.Length == _item.NumberOfInstances * DeviceConnection.ByteCount(PropertyType.PropertyTypeInstanceTable)) {
                        theConnection.WriteProperty(PropertyType.PropertyTypeInstanceTable, _bytes, (ushort)(_item.StartIndex + 1), (ushort)_item.NumberOfInstances);
                    }
                }
            }
        }


        /// <summary>
        /// Builds one GTIN table with device ECGs in the first MAX_ECG_COUNT slots and device
        /// inputs after them; entries whose GTIN is 0 stay zero-filled.
        /// </summary>
        public void WriteGTINPropTable(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            byte[] _bytes = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeGTIN)];
            foreach (DevECG _item in mDevEcgs) {
                if (_item != null && _item.GTIN != 0) {
                    byte[] _val = Utils.ToByteArray(_item.GTIN);
                    // The value bytes are reversed and copied from offset 2 into the slot at Index
                    // × record size, ByteCount bytes long.
                    Array.Reverse(_val);
                    Array.Copy(_val, 2, _bytes, _item.Index * DeviceConnection.ByteCount(PropertyType.PropertyTypeGTIN), DeviceConnection.ByteCount(PropertyType.PropertyTypeGTIN));
                }
            }

            foreach (DevInput _item in DeviceInputs) {
                if (_item != null && _item.GTIN != 0) {
                    // BitConverter on a little-endian machine turns 0x010203040506 into 06 05 04
                    // 03 02 01 00 00; reversed that is 00 00 01 02 03 04 05 06. Copying from
                    // offset 2 then stores 01 02 03 04 05 06 when a record holds six bytes.
                    byte[] _val = BitConverter.GetBytes(_item.GTIN);
                    Array.Reverse(_val);
                    Array.Copy(_val, 2, _bytes, (DevECG.MAX_ECG_COUNT + _item.Index) * DeviceConnection.ByteCount(PropertyType.PropertyTypeGTIN), DeviceConnection.ByteCount(PropertyType.PropertyTypeGTIN));
                }
            }

            theConnection.WriteProperty(PropertyType.PropertyTypeGTIN, _bytes, 0x80);
        }

        /// <summary>
        /// Writes the motion detector constant light assignments
        /// </summary>
        public void WriteConstLightTable(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            // One record per motion detector in list order. A detector counts as calibrated when
            // its max differs from its min and is not NOT_CALIBRATED; such detectors get a
            // ConstLightProp, the rest a record of 0xFF bytes.
            byte[] _bytes = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeConstLightTable)];
            using (MemoryStream _stream = new MemoryStream(_bytes)) {
                foreach (MdInput motion in MDs) {
                    if (motion != null && motion.MaxMeasuredValue != motion.MinMeasuredValue && motion.MaxMeasuredValue != MdInput.NOT_CALIBRATED) {
                        // Light percentages become 0 to 255 with Math.Round's default banker's
                        // rounding: 50 % gives 127.5, rounded to 128. The 16-bit measured and
                        // brightness values are byte-swapped, so 0x1234 is stored as 0x3412.
                        ConstLightProp _data = new ConstLightProp() {
                            ValMin = (byte)Math.Round(motion.MinLightValue * 255D / 100),
                            MeasuredMin = (ushort)(((motion.MinMeasuredValue & 0xFF00) >> 8) | ((motion.MinMeasuredValue & 0xFF) << 8)),
                            BrightnessMin = (ushort)(((motion.MinBrightnessValue & 0xFF00) >> 8) | ((motion.MinBrightnessValue & 0xFF) << 8)),
                            ValMax = (byte)Math.Round(motion.MaxLightValue * 255D / 100),
                            MeasuredMax = (ushort)(((motion.MaxMeasuredValue & 0xFF00) >> 8) | ((motion.MaxMeasuredValue & 0xFF) << 8)),
                            BrightnessMax = (ushort)(((motion.MaxBrightnessValue & 0xFF00) >> 8) | ((motion.MaxBrightnessValue & 0xFF) << 8))
                        };
                        byte[] _val = Utils.ToByteArray(_data);
                        _stream.Write(_val, 0, _val.Length);
                    }
                    else {
                        // reset marker 
                        for (int _num = 0; _num < DeviceConnection.ByteCount(PropertyType.PropertyTypeConstLightTable); _num++) {
                            _stream.WriteByte(0xFF);
                        }
                    }
                }
            }
            theConnection.WriteProperty(PropertyType.PropertyTypeConstLightTable, _bytes, (ushort)this.MDs.Count);
        }

        /// <summary>
        /// Queries firmware through the given connection, or with null, and reports its scene KNX
        /// map support.
        /// </summary>
        public bool HasKnxSceneMap(DeviceConnection theConnection = null) => mChannelManager.GetFirmware(theConnection).HasSceneKnxMap;

        /// <summary>
        /// Writes the scenes to device. This includes only the KnxMap,
        /// ColorFadeTime and Item Properties
        /// </summary>
        public bool WriteScenes(DeviceConnection connection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true) {
            // Builds three tables in memory: per-scene fade data, the KNX scene map and the
            // flattened scene items. They are written in the order map, fade data, items.
            // Duplicate KNX numbers and group-member ECG items raise prompts that can cancel
            // before anything is written. True only when all three writes were issued without an
            // exception.
            if (connection == null) {
                return false;
            }

            IsBusy = true;
            try {
                Trace.Enter(nameof(WriteScenes));
                byte[] propBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeScene_DimmTime)];
                byte[] itemBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeScene_ItemValue)];
                byte[] mapBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeScene_KnxMap)];
                int nTotal = 0;
                bool duplActionsFound = false;
                // Bit n-1 stands for KNX scene number n, covering 1 to 64, so duplicates across
                // scenes can be detected.
                ulong mapCheck = 0UL;
                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                using (MemoryStream memProp = new MemoryStream(propBits), memItem = new MemoryStream(itemBits)) {
                    for (int s = 0; s < MAX_SCENES; s++) {
                        Dalie64.DcaApp.Scenes.Scene _scene = this.Scenes[s];
                        byte[] _bytesProp = _scene.ToPropertyBytes();
                        memProp.Write(_bytesProp, 0, _bytesProp.Length);
                        // Numbers outside 1 to 64 are replaced on the scene object itself by its
                        // one-based position, so scene s = 2 without a valid number gets 3.
                        if (_scene.KnxSceneNumber > 0 && _scene.KnxSceneNumber <= 64) {
                            // KNX scene 5 sets bit 4 (0x10); a later scene also using 5 finds that
                            // bit set and triggers the prompt.
                            ulong _newbit = 1UL << (_scene.KnxSceneNumber - 1);
                            if ((_newbit & mapCheck) != 0UL) {
                                string _msg = string.Format(XmlLangDictionary.Get("MSGBOX_FMT_SCENEMAP_INUSE", "The scene '{0}' has a knx association {1} which is already in use.\nContinue download?"), _scene.Name, _scene.KnxSceneNumber);
                                // No returns false at once; the finally block still runs and
                                // updates the busy state.
                                if (this.ChannelManager.Context.View.ShowMessageBox(_msg, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.No) {
                                    return false;
                                }
                            }
                            // When the user continues, the duplicate number is kept in the map.
                            mapCheck |= _newbit;
                            mapBits[s] = (byte)_scene.KnxSceneNumber;
                        }
                        else {
                            _scene.KnxSceneNumber = s + 1;
                            mapBits[s] = (byte)_scene.KnxSceneNumber;
                        }
                        if (_scene.Items.Count > 0) {
                            // Sorting a copy leaves the scene's own item order untouched. Groups
                            // sort by their index and ECGs after all groups, offset by
                            // MAX_GROUP_COUNT, so ECG 3 sorts as MAX_GROUP_COUNT + 3.
                            List<Dalie64.DcaApp.Scenes.SceneItem> _itemList = new List<Dalie64.DcaApp.Scenes.SceneItem>(_scene.Items);
                            _itemList.Sort((Dalie64.DcaApp.Scenes.SceneItem first, Dalie64.DcaApp.Scenes.SceneItem second) => {
                                int first_ecg = (first.Item is Group) ? first.ItemIndex : first.ItemIndex + Group.MAX_GROUP_COUNT;
                                int second_ecg = (second.Item is Group) ? second.ItemIndex : second.ItemIndex + Group.MAX_GROUP_COUNT;
                                if (first_ecg < second_ecg) {
                                    return -1;
                                }
                                if (first_ecg > second_ecg) {
                                    return 1;
                                }
                                return 0;
                            });
                            foreach (Dalie64.DcaApp.Scenes.SceneItem _aItem in _itemList) {
                                // ECG items that belong to a group are left out. The warning is
                                // shown only for the first such item in the whole call, and Cancel
                                // aborts before any write.
                                if (_aItem.Item is ECG _itemEcg && _itemEcg.GroupIndex < Group.MAX_GROUP_COUNT) {
                                    if (duplActionsFound == false) {
                                        string _msg = string.Format(XmlLangDictionary.Get("MSGBOX_SCENE_GROUPECG", "Scene '{0}' contains ecg items which are assigned to a group. These items will be ignored."), _scene.Name);
                                        if (progressIndicator.ShowMessageBox(_msg, XmlLangDictionary.Get("DIALOG_CAPTION_WARN", "Warning"), System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Cancel) {
                                            return false;
                                        }
                                        duplActionsFound = true;
                                    }
                                }
                                else {
                                    // Each item record carries its scene index s; nTotal counts
                                    // the records written.
                                    byte[] _bytesItem = _aItem.ToPropertyBytes(s);
                                    memItem.Write(_bytesItem, 0, _bytesItem.Length);
                                    nTotal += 1;
                                }
                            }
                        }
                    }
                }
                // If space remains after the last item, a record of 0xFF bytes marks the end and
                // counts as one more element. With 10 items the marker starts at byte 10 × size
                // and 11 elements are written; a full buffer gets no marker.
                int _size = DeviceConnection.ByteCount(PropertyType.PropertyTypeScene_ItemValue);
                int _markerIdx = nTotal * _size;
                if (_markerIdx < itemBits.Length) {
                    nTotal += 1;
                    for (int i = 0; i < _size && _markerIdx < itemBits.Length; i++) {
                        itemBits[_markerIdx++] = 0xFF; // marker
                    }
                }

                progressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRITESCENES", "Write Scenes..."));
                System.Threading.Thread.Sleep(250);
                // If the device reports a zero-size KNX map table its size is set first; the
                // sleeps space out consecutive writes.
                if (connection.ReadPropertyTableSize(PropertyType.PropertyTypeScene_KnxMap) == 0) {
                    connection.WritePropertyTableSize(PropertyType.PropertyTypeScene_KnxMap, DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeScene_KnxMap));
                    System.Threading.Thread.Sleep(250);
                }
                connection.WriteProperty(PropertyType.PropertyTypeScene_KnxMap, mapBits, MAX_SCENES);
                System.Threading.Thread.Sleep(500);
                connection.WriteProperty(PropertyType.PropertyTypeScene_DimmTime, propBits, MAX_SCENES);
                progressIndicator.ShowProgress(50, null);
                System.Threading.Thread.Sleep(500);
                connection.WriteProperty(PropertyType.PropertyTypeScene_ItemValue, itemBits, (ushort)nTotal);
                progressIndicator.ShowProgress(95, null);
                return true;

            }
            catch (Exception _ex) {
                progressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                // With waitOnConfirmation true the method returns still busy and the caller clears
                // IsBusy; Restore passes false.
                IsBusy = waitOnConfirmation;
                Trace.Leave(nameof(WriteScenes));
            }
            return false;
        }

        /// <summary>
        /// Reads the current scene settings from device
        /// </summary>
        public void ReadScenes(DeviceConnection theConnection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true) {
            // Reads the scene fade times and KNX map, then the item records one per read. Reading
            // stops at an error, a size mismatch, an end marker or MAX_SCENES × MAX_ECG_COUNT
            // records. Scene collections are changed through UIAction.DoInvoke.
            if (theConnection == null) {
                return;
            }
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _maxItems = MAX_SCENES * DevECG.MAX_ECG_COUNT;
                int _progress = 10;
                Trace.Enter("ReadScenes");
                progressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_READSCENES", "Read scenes..."));

                // read foreground properties first
                byte[] bytesDimmTime = theConnection.ReadProperty(PropertyType.PropertyTypeScene_DimmTime, MAX_SCENES);
                byte[] bytesKnxMap = theConnection.ReadProperty(PropertyType.PropertyTypeScene_KnxMap, MAX_SCENES);
                // Missing or wrongly sized tables return before any scene is cleared.
                if (bytesDimmTime == null || bytesKnxMap == null) {
                    return;
                }
                if (DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeScene_KnxMap) != bytesKnxMap.Length || DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeScene_DimmTime) != bytesDimmTime.Length) {
                    return;
                }

                // clear collections to overwrite
                UIAction.DoInvoke(() => {
                    // Before items are read back, every scene gets its one-based default KNX
                    // number and an empty item list.
                    for (int i = 0; i < MAX_SCENES; i++) {
                        Dalie64.DcaApp.Scenes.Scene _scene = this.Scenes[i];
                        _scene.KnxSceneNumber = i + 1;
                        _scene.Items.Clear();
                    }
                });

                // now the item properties
                int _lastSceneIndex = -1;
                // Item record positions are one-based.
                for (UInt16 i = 1; i <= _maxItems; i++) {
                    byte[] bytesItem = theConnection.ReadProperty(PropertyType.PropertyTypeScene_ItemValue, i, 1);
                    if (bytesItem == null || bytesItem.Length != DeviceConnection.ByteCount(PropertyType.PropertyTypeScene_ItemValue)) {
                        break; // error or size does not match
                    }
                    // Record layout: byte 0 scene index, byte 1 item number, byte 2 value, bytes 3
                    // to 6 raw colour, low three bits of byte 7 setting flags. Scene indexes from
                    // MAX_SCENES to 0xFE are skipped; 0xFF ends reading.
                    int _index = bytesItem[0];
                    if (_index < MAX_SCENES) {
                        Dalie64.DcaApp.Scenes.Scene scene = this.Scenes[_index];
                        if (_lastSceneIndex != _index) {
                            scene.ColorFadeTime = (Dalie64.DcaApp.Templates.ColourFadeIn)bytesDimmTime[_index];
                            scene.KnxSceneNumber = bytesKnxMap[_index];
                            _progress += 5;
                            progressIndicator.ShowProgress(_progress, null);
                        }
                        ColorValueType _colorType = ColorValueType.NoColor;
                        ControllerItem _ctrlItem = null;
                        int _itemNumber = bytesItem[1];
                        // Numbers below MAX_GROUP_COUNT name groups, larger ones ECG (number -
                        // MAX_GROUP_COUNT). Numbers past the ECG range and ECGs that belong to a
                        // group are skipped, the same items WriteScenes leaves out.
                        if (_itemNumber < Group.MAX_GROUP_COUNT) {
                            _ctrlItem = Groups[_itemNumber];
                        }
                        else {
                            if (_itemNumber >= DevECG.MAX_ECG_COUNT + Group.MAX_GROUP_COUNT) {
                                continue;
                            }
                            ECG _ecg = ECGs[_itemNumber - Group.MAX_GROUP_COUNT];
                            if (_ecg.GroupIndex < Group.MAX_GROUP_COUNT) {
                                continue;
                            }
                            _ctrlItem = _ecg;
                        }
                        Dalie64.DcaApp.Scenes.SceneItem sceneItem = new Dalie64.DcaApp.Scenes.SceneItem() {
                            Item = _ctrlItem,
                            SettingFlag = (Dalie64.DcaApp.Scenes.SettingFlags)(bytesItem[7] & 7),
                            Value = bytesItem[2]
                        };
                        _colorType = sceneItem.ActiveColorType;
                        // Colour bytes are decoded only when the setting flags select a colour
                        // type.
                        if (_colorType != ColorValueType.NoColor) {
                            sceneItem.ColorValue.FromRaw(_colorType, new byte[] { bytesItem[3], bytesItem[4], bytesItem[5], bytesItem[6] });
                        }
                        UIAction.DoInvoke(() => {
                            scene.Items.Add(sceneItem);
                        });
                    }
                    else if (_index == 0xFF) // end marker read. Stop reading properties
                    {
                        break;
                    }
                }
                // The setter ignores this while the wrapper is not initialized, and otherwise also
                // resets IsDirty on every scene.
                UIAction.DoInvoke(() => {
                    HasDirtyScene = false;
                });
                // The finally block sets IsBusy to the entry value OR waitOnConfirmation, so with
                // the default true the caller clears it later.
                progressIndicator.ShowProgress(100, null);
            }
            catch (Exception _ex) {
                progressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                // after long time operations wait before enabling user control
                IsBusy = _wasBusy | waitOnConfirmation;
                Trace.Leave(nameof(ReadScenes));
            }
        }

        /// <summary>
        /// Read the scene names from device
        /// </summary>
        public void ReadSceneNames(DeviceConnection theConnection, IProgressIndicator progressIndicator) {
            // Reads all scene names in one property and hands each scene the fixed-width slot at
            // j, decoded by Utils.GetItemName. A null answer or wrong length leaves the names
            // unchanged, and IsBusy returns to its entry value.
            if (theConnection == null) {
                return;
            }
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                Trace.Enter("ReadSceneNames");
                byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeScene_Name, MAX_SCENES);
                if (bytes == null || DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeScene_Name) != bytes.Length) {
                    return;
                }
                int _progress = 0;
                int j = 0;
                foreach (Dalie64.DcaApp.Scenes.Scene _scene in this.Scenes) {
                    _scene.Description = Utils.GetItemName(bytes, j, DeviceConnection.ByteCount(PropertyType.PropertyTypeScene_Name));
                    _progress += 7;
                    progressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_READSCENES", "Read Scenes..."));
                    j += DeviceConnection.ByteCount(PropertyType.PropertyTypeScene_Name);
                }
            }
            catch (Exception _ex) {
                progressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                // after long time operations wait before enabling user control
                this.IsBusy = _wasBusy;
                Trace.Leave("ReadSceneNames");
            }
        }

        /// <summary>
        /// Write scene names
        /// </summary>
        public void WriteSceneNames(DeviceConnection connection, IProgressIndicator progressIndicator) {
            // Each description is truncated to the slot width, encoded as UTF-8 and copied into
            // its slot. The buffer starts zeroed, so shorter names are padded with zero bytes.
            if (connection == null) {
                return;
            }
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                Trace.Enter("WriteSceneNames");
                byte[] bytes = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeScene_Name)];
                int _len = DeviceConnection.ByteCount(PropertyType.PropertyTypeScene_Name);

                for (int s = 0; s < MAX_SCENES; s++) {
                    Dalie64.DcaApp.Scenes.Scene _scene = this.Scenes[s];
                    byte[] _val = System.Text.Encoding.UTF8.GetBytes(Utils.TruncateToSize(_scene.Description, _len));
                    Array.Copy(_val, 0, bytes, s * _len, _val.Length);
                }
                System.Threading.Thread.Sleep(500);
                connection.WriteProperty(PropertyType.PropertyTypeScene_Name, bytes, MAX_SCENES);
            }
            catch (Exception _ex) {
                progressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
                Trace.Leave("WriteSceneNames");
            }
        }

        /// <summary>
        /// Collects the steps of all effects into one step table and every effect's mode into a
        /// mode table, writing the steps first. Modes are written even for effects without steps.
        /// Step items inside a group are dropped with one warning per call, and Cancel aborts
        /// before writing. An end marker follows the last step when space remains, as in
        /// WriteScenes.
        /// </summary>
        public bool WriteEffects(DeviceConnection connection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true) {
            if (connection == null) {
                return false;
            }
            IsBusy = true;
            try {
                Trace.Enter(nameof(WriteEffects));
                byte[] itemBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEFX_Step)];
                byte[] modeBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEFX_Mode)];
                int nTotal = 0;
                bool duplActionsFound = false;
                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                using (MemoryStream memItem = new MemoryStream(itemBits)) {
                    for (int ef = 0; ef < MAX_EFFECTS; ++ef) {
                        Dalie64.DcaApp.Effects.Effect _eff = this.Effects[ef];
                        modeBits[ef] = _eff.Mode; // write efect mode, even if there are not steps configured
                        foreach (Dalie64.DcaApp.Effects.EffectStep _step in _eff.Steps) {

                            if (_step.Item is ECG _stepEcg && _stepEcg.GroupIndex < Group.MAX_GROUP_COUNT) {
                                if (!duplActionsFound) {
                                    string _msg = string.Format(XmlLangDictionary.Get("MSGBOX_EFFECT_GROUPECG", "Effect '{0}' contains ecg items which are assigned to a group. These items will be ignored."), _eff.Name);
                                    if (progressIndicator.ShowMessageBox(_msg, XmlLangDictionary.Get("DIALOG_CAPTION_WARNING", "Warning"), System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Cancel) {
                                        return false;
                                    }
                                    duplActionsFound = true;
                                }
                            }
                            else {
                                // Each step record carries its effect index ef; nTotal counts the
                                // records written.
                                byte[] _bytesItem = _step.ToPropertyBytes(ef);
                                memItem.Write(_bytesItem, 0, _bytesItem.Length);
                                nTotal++;
                            }
                        }
                    }
                }

                int _size = DeviceConnection.ByteCount(PropertyType.PropertyTypeEFX_Step);
                int _markerIdx = nTotal * _size;
                if (_markerIdx < itemBits.Length) {
                    nTotal += 1;
                    for (int i = 0; i < _size && _markerIdx < itemBits.Length; i++) {
                        itemBits[_markerIdx++] = 0xFF; // marker
                    }
                }
                progressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRITEEFFECTS", "Write Effects..."));
                System.Threading.Thread.Sleep(500);
                connection.WriteProperty(PropertyType.PropertyTypeEFX_Step, itemBits, (ushort)nTotal);
                progressIndicator.ShowProgress(80, null);
                System.Threading.Thread.Sleep(500);
                connection.WriteProperty(PropertyType.PropertyTypeEFX_Mode, modeBits, MAX_EFFECTS);
                progressIndicator.ShowProgress(95, null);
                return true;
            }
            catch (Exception _ex) {
                progressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                // As in WriteScenes, the method returns still busy when waitOnConfirmation is
                // true.
                IsBusy = waitOnConfirmation;
                Trace.Leave(nameof(WriteEffects));
            }
            return false;
        }

        public void ReadEffects(DeviceConnection theConnection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true) {
            if (theConnection == null) {
                return;
            }
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _progress = 10;
                Trace.Enter("ReadEffects");
                progressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_READEFFECTS", "Read Effects..."));

                // read foreground properties first, so flags are correct to store directly
                byte[] modes = theConnection.ReadProperty(PropertyType.PropertyTypeEFX_Mode, MAX_EFFECTS);
                // A missing or wrongly sized mode table returns before any steps are cleared.
                if (modes == null) {
                    return;
                }
                if (DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEFX_Mode) != modes.Length) {
                    return;
                }

                // clear collections to overwrite
                UIAction.DoInvoke(() => {
                    for (int i = 0; i < MAX_EFFECTS; i++) {
                        this.Effects[i].Steps.Clear();
                    }
                });

                int _lstEffIndex = -1;
                // Up to MAX_EFFECT_STEPS one-based records are read, each with its own property
                // read.
                for (UInt16 i = 1; i <= MAX_EFFECT_STEPS; i++) {
                    byte[] bytesItem = theConnection.ReadProperty(PropertyType.PropertyTypeEFX_Step, i, 1);
                    if (bytesItem == null || bytesItem.Length != DeviceConnection.ByteCount(PropertyType.PropertyTypeEFX_Step)) {
                        break; // error or size does not match
                    }
                    // Step record: byte 0 effect index (0xFF ends, other values from MAX_EFFECTS
                    // up are skipped), byte 1 item number as in ReadScenes, byte 2 value. Bytes 3
                    // to 6 hold colour, the low three bits of byte 7 flags, byte 8 delay and byte
                    // 9 colour fade time.
                    int _index = bytesItem[0];

                    if (_index < MAX_EFFECTS) {
                        Dalie64.DcaApp.Effects.Effect efx = this.Effects[_index];

                        if (_lstEffIndex != _index) {
                            efx.Mode = modes[_index];
                            _progress += 5;
                            progressIndicator.ShowProgress(_progress, null);
                        }
                        ColorValueType _colorType = ColorValueType.NoColor;
                        ControllerItem _item = null;
                        int _etsIndex = bytesItem[1];
                        if (_etsIndex < Group.MAX_GROUP_COUNT) {
                            _item = this.Groups[_etsIndex];
                        }
                        else {
                            if (_etsIndex >= DevECG.MAX_ECG_COUNT + Group.MAX_GROUP_COUNT) {
                                continue;
                            }
                            ECG _ecg = this.ECGs[_etsIndex - Group.MAX_GROUP_COUNT];
                            if (_ecg.GroupIndex < Group.MAX_GROUP_COUNT) {
                                continue;
                            }
                            _item = _ecg;
                        }
                        Dalie64.DcaApp.Effects.EffectStep _step = new Dalie64.DcaApp.Effects.EffectStep {
                            Item = _item,
                            SettingFlag = (Dalie64.DcaApp.Scenes.SettingFlags)(bytesItem[7] & 7),
                            Value = bytesItem[2]
                        };
                        _colorType = _step.ActiveColorType;
                        if (_colorType != ColorValueType.NoColor) {
                            _step.ColorValue.FromRaw(_colorType, new byte[] { bytesItem[3], bytesItem[4], bytesItem[5], bytesItem[6] });
                        }
                        _step.Delay = (Dalie64.DcaApp.Scenes.TimeSpanEnum)bytesItem[8];
                        _step.ColorFadeTime = (Dalie64.DcaApp.Templates.ColourFadeIn)bytesItem[9];
                        UIAction.DoInvoke(() => {
                            efx.Steps.Add(_step);
                        });
                    }
                    else if (_index == 0xFF) // end marker read. Stop reading properties
                    {
                        break;
                    }
                }
                UIAction.DoInvoke(() => {
                    HasDirtyEffect = false;
                });
            }
            catch (Exception _ex) {
                progressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                // Progress reaches 100 even when reading stopped early or failed.
                progressIndicator.ShowProgress(100, null);
                // after long time operations wait before enabling user control
                IsBusy = _wasBusy | waitOnConfirmation;
                Trace.Leave("ReadEffects");
            }
        }

        /// <summary>
        /// Reads the member assignment table first. Only if its length is right are templates
        /// cleared and up to MAX_TPL_COMMANDS event records read; clearing empties commands and
        /// members, sets mode Enabled and clears overwritable. Members are then decoded from the
        /// assignment table, dirty flags cleared and the command total recounted.
        /// </summary>
        public void ReadTemplates(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            if (theConnection == null) {
                return;
            }
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _progress = 10;
                Trace.Enter("ReadTemplates");
                theProgressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_READTEMPLATES", "Read Templates..."));

                byte[] bytesColourC_Assign = theConnection.ReadProperty(PropertyType.PropertyTypeColourC_Assign, MAX_TEMPLATES);
                if (bytesColourC_Assign != null && DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeColourC_Assign) == bytesColourC_Assign.Length)  {
                    // clear collections to overwrite
                    UIAction.DoInvoke(() => {
                        foreach (Dalie64.DcaApp.Templates.Tpl item in Templates) {
                            item.Commands.Clear();
                            item.Members.Clear();
                            item.Mode = Dalie64.DcaApp.Templates.TplMode.Enabled;
                            item.IsOverwritable = false;
                        }
                    });

                    int _lstTplIndex = -1;
                    UInt16 pos = 1;
                    for (; pos <= MAX_TPL_COMMANDS; pos++) {
                        byte[] bytesItem= theConnection.ReadProperty(PropertyType.PropertyTypeColourC_Event, pos, 1);
                        if (bytesItem == null || bytesItem.Length != DeviceConnection.ByteCount(PropertyType.PropertyTypeColourC_Event)) {
                            break;      // error or size does not match
                        }

                        // Event record: byte 0 template index, byte 1 function, bytes 2 to 5
                        // value, 6 fade time, 7 weekdays, 8 and 9 day time. A template index above
                        // MAX_TEMPLATES ends reading; function 0 and values above 0x12 are skipped
                        // without stopping.
                        int _idx = bytesItem[0];
                        byte _cmd = bytesItem[1];
                        if (_idx > MAX_TEMPLATES) {
                            break;      // error or end marker
                        }

                        if (_cmd == 0x00 || _cmd > 0x12) {
                            continue;   // skip not predefined functions
                        }

                        // The command is bound to its template, filled through the chained setters
                        // and added on the UI thread.
                        Templates.TplCmd _cmdObj = new Templates.TplCmd(this.Templates[_idx], (Templates.TplFunc)_cmd);

                        _cmdObj.setValue(new byte[] { bytesItem[2], bytesItem[3], bytesItem[4], bytesItem[5] })
                               .setFadeTime(bytesItem[6])
                               .setWeekdays(bytesItem[7])
                               .setDayTime(bytesItem[8], bytesItem[9])
                               .notifyChanges()
                               ;

                        UIAction.DoInvoke(() => {
                            this.Templates[_idx].Commands.Add(_cmdObj);
                        });


                        // The first record of a template also sets its mode from bits 6 and 7 of
                        // byte 9 and overwritable from bit 5. Byte 9 = 0x60 gives (0x60 >> 6) & 3
                        // = 1, and 0x60 & 0x20 is non-zero, so overwritable.
                        if (_lstTplIndex != _idx) {
                            Templates.TplMode _tplMode;
                            try {
                                _tplMode = (Templates.TplMode)((bytesItem[9] >> 6) & 0x03);
                            }
                            catch {
                                _tplMode = Dalie64.DcaApp.Templates.TplMode.Enabled;
                            }
                            if (this.Templates[_idx].Mode != _tplMode) {
                                this.Templates[_idx].Mode = _tplMode;
                            }
                            this.Templates[_idx].IsOverwritable = ((bytesItem[9] & 0x20) != 0);
                            _lstTplIndex = _idx;
                            _progress += 5;
                            theProgressIndicator.ShowProgress(_progress, null);
                        }
                    }

                    UIAction.DoInvoke(() => {
                        for (int i = 0; i < MAX_TEMPLATES; i++) {
                            // Each template decodes its members from the shared assignment table
                            // by its own index.
                            mTemplateItems[i].SetMembers(bytesColourC_Assign, i);
                            mTemplateItems[i].IsDirty = false;
                        }
                        // isTotal replaces the running count with the sum of all commands just
                        // read.
                        UpdateTplCmdCount(mTemplateItems.Sum(t => t.Commands.Count), true);
                        HasDirtyTemplate = false;
                    }); 
                }
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                // IsBusy returns to its entry value after progress is set to 100.
                theProgressIndicator.ShowProgress(100, null);
                IsBusy = _wasBusy;
                Trace.Leave(nameof(ReadTemplates));
            }
        }

        /// <summary>
        /// C# overload resolution prefers this exact two-parameter overload to the one with
        /// optional parameters. Two-argument calls therefore land here and pass WithEfxMode false,
        /// leaving waitOnConfirmation at true.
        /// </summary>
        public bool WriteTemplates(DeviceConnection connection, IProgressIndicator progressIndicator) => WriteTemplates(connection, progressIndicator, false);

        /// <summary>
        /// Validates colour compatibility first, and the user can cancel, giving false. Then the
        /// sorted command table and the member table are written. result becomes true only when
        /// validation passed and both writes ran without an exception.
        /// </summary>
        public bool WriteTemplates(DeviceConnection connection, IProgressIndicator progressIndicator, bool WithEfxMode = true, bool waitOnConfirmation = true) {
            if (connection == null) {
                return false;
            }
            bool result = false;
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                Trace.Enter("WriteTemplates");

                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_VALIDATETPLFUNC", "Validating template functions..."));
                if (ValidateTplFunc()) {
                    List<Templates.TplCmd> _cmdList = new List<Templates.TplCmd>();
                    progressIndicator.ShowProgress(50, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                    foreach (Templates.Tpl _item in this.Templates) {
                        if (_item.Commands.Count > 0) {
                            _cmdList.AddRange(_item.Commands);
                        }
                    }
                    // One extra record is reserved for the end marker.
                    int _numOfCmds = _cmdList.Count + 1;    // +1 account for marker
                    byte[] _cmdBits = new byte[_numOfCmds * DeviceConnection.ByteCount(PropertyType.PropertyTypeColourC_Event)];
                    if (_numOfCmds > 1) {
                        // Commands from all templates are ordered by hour, then minute, then
                        // function number: 07:30 function 2 precedes 07:30 function 5, which
                        // precedes 08:00 function 1.
                        _cmdList.Sort((Templates.TplCmd first, Templates.TplCmd second) => {
                            if (first.CmdHour < second.CmdHour)
                                return -1;
                            if (first.CmdHour > second.CmdHour)
                                return 1;
                            if (first.CmdMinute < second.CmdMinute)
                                return -1;
                            if (first.CmdMinute > second.CmdMinute)
                                return 1;
                            if ((byte)first.CmdFunc < (byte)second.CmdFunc)
                                return -1;
                            if ((byte)first.CmdFunc > (byte)second.CmdFunc)
                                return 1;
                            return 0;
                        });

                        using (MemoryStream _stream = new MemoryStream(_cmdBits)) {
                            // After sorting, anything past MAX_TPL_COMMANDS is cut off, so the
                            // latest commands are the ones dropped.
                            if (_cmdList.Count > MAX_TPL_COMMANDS) {
                                _cmdList.RemoveRange(MAX_TPL_COMMANDS, _cmdList.Count - MAX_TPL_COMMANDS);
                            }
                            foreach (Templates.TplCmd _cmd in _cmdList) {
                                byte[] _bytes = _cmd.ToPropertyBytes(this.Templates[_cmd.TplIndex].Mode, this.Templates[_cmd.TplIndex].IsOverwritable);
                                _stream.Write(_bytes, 0, _bytes.Length);
                            }
                        }
                    }
                    // The marker fills the last record only when the count including it fits the
                    // limit, which means up to 299 commands. With 3 commands the buffer holds 4
                    // records, the fourth all 0xFF, and 4 elements are written. With 300 or more
                    // commands, 300 elements go out without a marker.
                    if (_numOfCmds <= MAX_TPL_COMMANDS) {
                        // write marker in last position
                        int _marker = _cmdBits.Length - DeviceConnection.ByteCount(PropertyType.PropertyTypeColourC_Event);
                        while (_marker < _cmdBits.Length) {
                            _cmdBits[_marker++] = 0xFF;
                        }
                    }

                    progressIndicator.ShowProgress(70, XmlLangDictionary.Get("PROGRESS_WRITETEMPLATES", "Write Templates"));
                    connection.WriteProperty(PropertyType.PropertyTypeColourC_Event, _cmdBits, (ushort)Math.Min(_numOfCmds, MAX_TPL_COMMANDS));

                    // do the delay
                    System.Threading.Thread.Sleep(500);

                    // _numOfCmds is reused as a byte offset while each template's member bytes
                    // fill its fixed slot in template order.
                    _numOfCmds = 0;
                    int _cmdLen = DeviceConnection.ByteCount(PropertyType.PropertyTypeColourC_Assign);
                    byte[] _valBits = new byte[MAX_TEMPLATES * _cmdLen];

                    foreach (Templates.Tpl _templ in Templates) {
                        // GetMemberBytes must return at least _cmdLen bytes, or Array.Copy throws.
                        Array.Copy(_templ.GetMemberBytes(), 0, _valBits, _numOfCmds, _cmdLen);
                        _numOfCmds += _cmdLen;
                    }
                    progressIndicator.ShowProgress(90, XmlLangDictionary.Get("PROGRESS_WRITETPLMEMBERS", "Write Template Members"));
                    connection.WriteProperty(PropertyType.PropertyTypeColourC_Assign, _valBits, MAX_TEMPLATES);
                    result = true;
                }
            }
            catch (Exception _ex) {
                progressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                // Busy afterwards is waitOnConfirmation OR the entry value.
                IsBusy = waitOnConfirmation | _wasBusy;
                Trace.Leave("WriteTemplates");
            }
            return result;
        }

        /// <summary>
        /// The command struct is serialized here and its Index and Target fields passed along.
        /// </summary>
        public void WriteTemplateTestCommand(DeviceConnection theConnection, IProgressIndicator theProgressIndicator, CommandExtProp theCommand) => WriteTemplateTestCommand(theConnection, theProgressIndicator, Utils.ToByteArray(theCommand), theCommand.Index, theCommand.Target);

        /// <summary>
        /// For target 0 the template's members are written first, to the one-based position
        /// theIndex + 1, so the device tests the current membership. The command then goes out as
        /// an extended command. theIndex must lie inside a template list that has already been
        /// built.
        /// </summary>
        public void WriteTemplateTestCommand(DeviceConnection theConnection, IProgressIndicator theProgressIndicator, byte[] theCommandBytes, byte theIndex, byte theTarget) {
            if (theConnection == null) {
                return;
            }
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                Trace.Enter("WriteTemplateTestCommand");

                if (theTarget == 0) {
                    theProgressIndicator.ShowProgress(20, XmlLangDictionary.Get("PROGRESS_WRITETPLMEMBERS", "Write Template Members..."));
                    Templates.Tpl _templ = this.mTemplateItems[theIndex];
                    theProgressIndicator.ShowProgress(50, null);
                    theConnection.WriteProperty(PropertyType.PropertyTypeColourC_Assign, _templ.GetMemberBytes(), (ushort)(theIndex + 1), 1);
                }
                theProgressIndicator.ShowProgress(80, XmlLangDictionary.Get("PROGRESS_WRITEEXTCMD", "Write test command..."));
                theConnection.WriteProperty(PropertyType.PropertyTypeExtCommand, theCommandBytes, 1);
                theProgressIndicator.ShowProgress(100, null);
                System.Threading.Thread.Sleep(500);
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
                Trace.Leave("WriteTemplateTestCommand");
            }
        }

        /// <summary>
        /// Slot width is twice the byte count reported for the name property. Each ECG description
        /// is truncated to that width, UTF-8 encoded and copied to slot j with zero padding.
        /// Progress starts at 36 and rises by one per ECG; the connection is used without a null
        /// check.
        /// </summary>
        public void WriteEcgNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _progress = 36;
                Trace.Enter("WriteEcgNames");
                theProgressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_WRECGNAMES", "Writing ECG names..."));

                byte[] bytes = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Name)];
                int j = 0, _len = 2 * DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Name);

                foreach (ECG _ecg in this.mECGItems) {
                    byte[] _val = System.Text.Encoding.UTF8.GetBytes(Utils.TruncateToSize(_ecg.Description, _len));
                    Array.Copy(_val, 0, bytes, j, _val.Length);
                    j += _len;
                    theProgressIndicator.ShowProgress(_progress += 1, XmlLangDictionary.Get("PROGRESS_WRECGNAMES", "Writing ECG names..."));
                }
                System.Threading.Thread.Sleep(500);
                theConnection.WriteProperty(PropertyType.PropertyTypeEVG_Name, bytes, DevECG.MAX_ECG_NAMES);
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
            }
            Trace.Leave("WriteEcgNames");
        }

        /// <summary>
        /// Same slot scheme as WriteEcgNames, applied to group descriptions with progress starting
        /// at 0.
        /// </summary>
        public void WriteGroupNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _progress = 0;
                Trace.Enter("WriteGroupNames");
                theProgressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_WRGROUPNAMES", "Writing Group names..."));

                byte[] bytes = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeGroup_Name)];
                int j = 0, _len = 2 * DeviceConnection.ByteCount(PropertyType.PropertyTypeGroup_Name);
                foreach (Group _grp in this.mGroupItems) {
                    byte[] _val = System.Text.Encoding.UTF8.GetBytes(Utils.TruncateToSize(_grp.Description, _len));
                    Array.Copy(_val, 0, bytes, j, _val.Length);
                    j += _len;
                    theProgressIndicator.ShowProgress(_progress += 1, XmlLangDictionary.Get("PROGRESS_WRGROUPNAMES", "Writing Group names..."));
                }
                System.Threading.Thread.Sleep(500);
                theConnection.WriteProperty(PropertyType.PropertyTypeGroup_Name, bytes, Group.MAX_GROUP_NAMES);
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
            }
            Trace.Leave("WriteGroupNames");
        }

        /// <summary>
        /// Only motion detector descriptions are written, using the same doubled slot width.
        /// </summary>
        public void WriteInputNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _progress = 0;
                Trace.Enter("WriteInputNames");
                theProgressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_WRINPUTNAMES", "Writing Input names..."));
                byte[] bytes = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeInputNames)];
                int j = 0, _len = 2 * DeviceConnection.ByteCount(PropertyType.PropertyTypeInputNames);
                foreach (MdInput _md in mMotionDetectorItems) {
                    byte[] _val = System.Text.Encoding.UTF8.GetBytes(Utils.TruncateToSize(_md.Description, _len));
                    Array.Copy(_val, 0, bytes, j, _val.Length);
                    j += _len;
                    theProgressIndicator.ShowProgress(_progress += 1, XmlLangDictionary.Get("PROGRESS_WRINPUTNAMES", "Writing Input names..."));
                }
                System.Threading.Thread.Sleep(500);
                theConnection.WriteProperty(PropertyType.PropertyTypeInputNames, bytes, MdInput.MAX_MD_NAMES);
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
            }
            Trace.Leave("WriteInputNames");
        }

        /// <summary>
        /// Checks one template command against colour types; non-colour functions pass. Otherwise
        /// the allowed types are the given group's default type, or without a group the union over
        /// the template's group members whose type is not None. If any were found and the command's
        /// type shares no flag with them, the user is asked, and only No gives false.
        /// </summary>
        public bool ValidateTplFunc4Group(Templates.TplCmd theCmd, Group theGroup = null) {
            string _descr = string.Empty;
            int _counter = 0;
            bool result = true;

            ColorValueType _validTypes = ColorValueType.NoColor;
            ColorValueType _checkFunc = Utils.ToColorValueType(theCmd.CmdFunc);

            switch (_checkFunc) {
                case ColorValueType.NoColor:
                case ColorValueType.None:
                break;
                default:
                {
                    if(theGroup == null) {
                        // Only group members are collected here; ECG members of the template are
                        // ignored, unlike in ValidateTplFunc.
                        foreach (ControllerItem item in mTemplateItems[theCmd.TplIndex].Members) {
                            if (item is Group _group) {
                                if (_group.DefaultColorType != ColorValueType.None) {
                                    _validTypes |= _group.DefaultColorType;
                                    _counter++;
                                }
                            }
                        }
                    }
                    else {
                        _validTypes |= theGroup.DefaultColorType;
                    }

                    if (_counter > 0 || _validTypes != ColorValueType.NoColor) {
                        if ((_checkFunc & _validTypes) == 0) {

                            _descr += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_FUNCTYPE", "Command function {0} in template {1} is not compatible with selected member settings\n"), Utils.GetEnumDescription(theCmd.CmdFunc), theCmd.TplIndex + 1);

                            string _question = string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG DT-8 subtype(s):\n{0}\nContinue download?"), Utils.TruncateLines(_descr, 5));
                            System.Windows.MessageBoxResult _rslt = this.ChannelManager.Context.View.ShowMessageBox(_question, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                            result = _rslt == System.Windows.MessageBoxResult.Yes;
                        }
                    }
                }
                break;
            }
            return result;
        }

        /// <summary>
        /// check for invalid color types and members
        /// </summary>
        /// <returns>false if canceled by user</returns>
        public bool ValidateTplFunc() {
            // For each template, the default colour types of group and ECG members are merged,
            // ignoring None. If the union is non-empty, every colour command is checked against
            // it, and an incompatible type is reported once per template because it is recorded in
            // _errorTypes. One Yes/No prompt covers all templates; with no findings the result is
            // true.
            string _descr = string.Empty;
            bool result = true;

            foreach (Templates.Tpl _tpl in this.Templates) {
                ColorValueType _validTypes = ColorValueType.NoColor;
                ColorValueType _errorTypes = ColorValueType.NoColor;

                foreach (ControllerItem item in _tpl.Members) {
                    if (item is Group _group) {
                        if (_group.DefaultColorType != ColorValueType.None) {
                            _validTypes |= _group.DefaultColorType;
                        }
                    }
                    else if (item is ECG _ecg) {
                        if (_ecg.DefaultColorType != ColorValueType.None) {
                            _validTypes |= _ecg.DefaultColorType;
                        }
                    }
                }

                if (_validTypes != ColorValueType.NoColor) {
                    foreach (Templates.TplCmd _tplCmd in _tpl.Commands) {
                        ColorValueType _checkFunc = Utils.ToColorValueType(_tplCmd.CmdFunc);

                        switch (_checkFunc) {
                            case ColorValueType.NoColor:
                            case ColorValueType.None:
                                break;
                            default: {
                                if ((_checkFunc & _errorTypes) == ColorValueType.NoColor) {
                                    if ((_checkFunc & _validTypes) == ColorValueType.NoColor) {

                                        _descr += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_FUNCTYPE", "Command function {0} in template {1} is not compatible with selected member settings\n"), Utils.GetEnumDescription(_tplCmd.CmdFunc), _tpl.Index + 1);
                                        _errorTypes |= _checkFunc;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
            }
            if (_descr.Length > 0) {
                string _msg = string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG DT-8 subtype(s):\n{0}\nContinue download?"), Utils.TruncateLines(_descr, 5));
                System.Windows.MessageBoxResult _rslt = mChannelManager.Context.View.ShowMessageBox(_msg, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                result = _rslt == System.Windows.MessageBoxResult.Yes;
            }
            return result;
        }

        /// <summary>
        /// Checks only an ECG that is linked and in a group: it prompts when the device ECG does
        /// not support the group's colour setting, and No returns false. Every other case returns
        /// true without a prompt.
        /// </summary>
        public bool ValidateEcgType(ECG theEcg) {
            string _descr = string.Empty;
            bool result = true;

            if (theEcg.IsAssigned && theEcg.HasGroup) {
                if (!theEcg.DeviceEcg.SupportsColorType(theEcg.Group.EtsColorSetting)) {

                    _descr += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_CTYPE", "ECG {0} colour type is not compatible with group colour settings {1}\n"), theEcg.Number, Utils.GetEnumDescription(theEcg.Group.DefaultColorType));
                    string _question = string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG DT-8 subtype(s):\n{0}\nContinue download?"), _descr);
                    System.Windows.MessageBoxResult _rslt = this.ChannelManager.Context.View.ShowMessageBox(_question, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                    result = _rslt == System.Windows.MessageBoxResult.Yes;
                }
            }
            return result;
        }

        /// <summary>
        /// Gathers problems from three checks: master/slave coupling, group colour support of
        /// member ECGs, and each ECG's own colour type and type match. One prompt covers
        /// everything. While restoring it is an OK-only warning and the result stays true;
        /// otherwise No returns false.
        /// </summary>
        public bool ValidateGroupEcgTypes(bool isRestoring = false) {
            string _descr = string.Empty;
            bool result = true;

            foreach (Group _grp in mGroupItems) {
                if (_grp.EtsColorSetting >= ColorSettings.MasterRGB) {
                    // Coupled groups must point at each other: group index 2 coupled to 5 is
                    // accepted only when group 5 also has a coupled setting and CoupleIndex 2. The
                    // range tests come first, so mGroupItems is indexed only with a valid couple
                    // index.
                    if (_grp.CoupleIndex < 0 || _grp.CoupleIndex >= Group.MAX_GROUP_COUNT || _grp.CoupleIndex == _grp.Index
                            || mGroupItems[_grp.CoupleIndex].EtsColorSetting < ColorSettings.MasterRGB || mGroupItems[_grp.CoupleIndex].CoupleIndex != _grp.Index) {
                        _descr += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_INVALID_CSLAVE", "Group {0} has an invalid master/slave coupling to group {1}\n"), _grp.Number, _grp.CoupleIndex + 1);
                    }
                }
                else if (_grp.EtsColorSetting != ColorSettings.None) {
                    ColorValueType _type = _grp.DefaultColorType;
                    // Only groups with members and a colour default type check their linked ECGs
                    // against the group setting.
                    if (_grp.MembersCount > 0 && Utils.IsColorType(_type)) {
                        foreach (ECG ecg in _grp.ECGList) {
                            if (ecg.IsAssigned && !ecg.DeviceEcg.SupportsColorType(_grp.EtsColorSetting)) {

                                _descr += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_CTYPE", "ECG {0} colour type is not compatible with group colour settings {1}\n"), ecg.Number, Utils.GetEnumDescription(_type));
                            }
                        }
                    }
                }
            }
            foreach (ECG _e in mECGItems) {
                if (_e.IsAssigned) {
                    ColorValueType _type = _e.DefaultColorType;
                    // Every linked ECG is checked for support of its own default colour type and
                    // for MatchType against its device ECG.
                    if (Utils.IsColorType(_type) && !_e.DeviceEcg.SupportsColorType(_type)) {

                        _descr += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTCOMPATIBLE_CTYPE", "ECG {0} colour type {1} is not compatible with assigned device ECG\n"), _e.Number, Utils.GetEnumDescription(_type));
                    }
                    if (!_e.MatchType(_e.DeviceEcg)) {
                        _descr += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTCOMPATIBLE_TYPE", "ECG {0} type is not compatible with assigned device ECG {1}\n"), _e.Number, _e.DeviceEcg.Number);
                    }
                }
            }
            if (_descr.Length > 0) {
                if (isRestoring) {
                    string _msg = string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION2", "Found incompatible ECG type(s) and/or DT-8 subtype(s):\n{0}\nPlease review commissioning data after restore done!"), Utils.TruncateLines(_descr, 5));
                    this.ChannelManager.Context.View.ShowMessageBox(_msg, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    result = true;
                }
                else {
                    String _msg = string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG type(s) and/or DT-8 subtype(s):\n{0}\nContinue download?"), Utils.TruncateLines(_descr, 5));
                    System.Windows.MessageBoxResult _rslt = this.ChannelManager.Context.View.ShowMessageBox(_msg, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                    result = _rslt == System.Windows.MessageBoxResult.Yes;
                }
            }
            return result;
        }

        /// <summary>
        /// Compares instance count, start index and long address between a configured input and its
        /// device record, formatting long addresses as six hex digits. No mismatch returns true
        /// without a prompt; otherwise Yes gives true and No false.
        /// </summary>
        public bool ValidateInputParameter(DevInput theInput, DevInputProp theParameter) {
            string _descr = string.Empty;
            bool result = true;
            if (theInput.NumberOfInstances != theParameter.InstanceCount) {
                _descr += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_INPUT_NOI", "Input {0}: Number of input instances mismatch. Expected {1}, read {2}\n"), theInput.Index, theInput.NumberOfInstances, theParameter.InstanceCount);
            }
            if (theInput.StartIndex != theParameter.StartIdx) {
                _descr += String.Format(XmlLangDictionary.Get("MSGBOX_FMT_INPUT_ETSIDX", "Input {0}: ETS mapping mismatch. Expected ets index {1}, read {2}\n"), theInput.Index, theInput.StartIndex, theParameter.StartIdx);
            }
            if (theInput.LongAddress != theParameter.LongAdr) {
                _descr += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_INPUT_LONGADR", "Input {0}: Long-Address mismatch. Expected {1:X6}, read {2:X6}\n"), theInput.Index, theInput.LongAddress, theParameter.LongAdr);
            }
            if (_descr.Length > 0) {
                String _msg = string.Format(XmlLangDictionary.Get("MSGBOX_FMT_INPUTVALIDATION", "Found incompatible input configuration:\n{0}\nApply device parameter and continue validation?"), Utils.TruncateLines(_descr, 5));
                System.Windows.MessageBoxResult _rslt = this.ChannelManager.Context.View.ShowMessageBox(_msg, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                result = _rslt == System.Windows.MessageBoxResult.Yes;
            }
            return result;
        }

        /// <summary>
        /// Validates ECG types, writes the commissioning sync table and repairs local links against
        /// that data. It then sends PluginSync, waits up to 180 seconds and runs Verify. If the
        /// table write fails, everything after it is skipped without a message. IsBusy ends false.
        /// </summary>
        public void Commissioning(DeviceConnection connection, IProgressIndicator progressIndicator, bool isRestoring = false) {
            if (connection == null) {
                return;
            }
            IsBusy = true;
            try {
                Trace.Enter("Commissioning");

                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_VALIDATEDT8", "Validating ECG types..."));

                if (ValidateGroupEcgTypes(isRestoring)) {
                    progressIndicator.ShowProgress(20, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));

                    progressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRITEDEVICE", "Writing to device..."));

                    byte[] devEcgSyncBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeComissionSync)];
                    using (MemoryStream _stream = new MemoryStream(devEcgSyncBits)) {
                        for (int _j = 0; _j < DevECG.MAX_ECG_COUNT; _j++) {
                            DevECG _item = this.DevECGs[_j];
                            // Device ECGs without a group get their ETS index reset before
                            // packing, so the table does not map them to any channel.
                            if (_item.GroupIndex == Group.GROUP_UNASSIGNED) {
                                _item.EtsIndex = DevECG.UNASSIGNED_ADDR;
                            }
                            byte[] _tmp = Utils.ToByteArray(_item.ToSyncProperty());
                            _stream.Write(_tmp, 0, _tmp.Length);
                        }
                    }
                    // The table holds one ToSyncProperty record per device ECG in slot order.
                    if (connection.WriteProperty(PropertyType.PropertyTypeComissionSync, devEcgSyncBits, DevECG.MAX_ECG_COUNT)) {
                        foreach (ECG ecg in mECGItems) {
                            if (ecg.IsAssigned) {
                                // A linked ECG whose short address differs from its device ECG's
                                // index is repaired. If the short address is valid and its slot
                                // carries that same index, the ECG relinks to that slot; otherwise
                                // the short address is overwritten from the linked device ECG. An
                                // invalid short address unlinks the ECG as NotPresent.
                                if (ecg.ShortAddress != ecg.DeviceEcg.Index) {
                                    Trace.WriteLine(String.Format(XmlLangDictionary.Get("ERR_WRONG_REF", "Commissioning Error: Wrong ECG mapping, expected {0} found {1}"), ecg.ShortAddress, ecg.DeviceEcg.Index));
                                    if (DevECG.IsValid((byte)ecg.ShortAddress)) {
                                        if (ecg.ShortAddress == mDevEcgs[ecg.ShortAddress].Index) {
                                            ecg.DeviceEcg = mDevEcgs[ecg.ShortAddress];
                                        }
                                        else {
                                            ecg.ShortAddress = ecg.DeviceEcg.Index; //maybe restored file
                                        }
                                    }
                                    else {
                                        ecg.DeviceEcg = null;
                                        ecg.StateFlag = ControllerItem.CommissioningFlag.NotPresent;
                                        continue;
                                    }
                                }
                                DevECG devEcg = mDevEcgs[ecg.ShortAddress];
                                // An ETS index mismatch is traced. If the device ECG's index is
                                // already cleared and the ECG was pending unassignment, the link
                                // is dropped and the ECG skipped.
                                if (devEcg.EtsIndex != ecg.Index) {
                                    Trace.WriteLine(String.Format(XmlLangDictionary.Get("ERR_WRONG_ADR", "Commissioning Error: Wrong ECG short address, expected {0} found {1}"), devEcg.EtsIndex, ecg.ShortAddress));
                                    if (devEcg.EtsIndex == DevECG.UNASSIGNED_ADDR && ecg.StateFlag == ControllerItem.CommissioningFlag.PlanUnassign) {
                                        ecg.DeviceEcg = null;
                                        continue;
                                    }
                                }
                                // Group mismatches for ECGs in a real group are only traced, not
                                // changed.
                                if (devEcg.GroupIndex != ecg.GroupIndex && Group.IsAssigned(ecg.GroupIndex)) {
                                    Trace.WriteLine(String.Format(XmlLangDictionary.Get("ERR_WRONG_GROUP", "Commissioning Error: Wrong group index, expected {0} found {1}"), devEcg.GroupIndex, ecg.GroupIndex));
                                }

                            }
                            else {
                                // Unlinked ECGs are marked NotPresent.
                                ecg.StateFlag = ControllerItem.CommissioningFlag.NotPresent;
                            }
                        }
                        progressIndicator.ShowProgress(40, null);
                        System.Threading.Thread.Sleep(500);

                        if (SendCommand(new CommandProp {
                            Cmd = DeviceCommand.PluginSync,
                            Param1 = 0,
                            Param2 = 0
                        }, connection)) {
                            // The progress text shows answer bytes 1 and 2. Verify runs only after
                            // a 0 answer, and a timeout or 0xFF answer shows the timeout message.
                            if (WaitForAnswer(connection, 180, progressIndicator, XmlLangDictionary.Get("PROGRESS_COMMISSIONECG", "Commissioned ECGs...{0}"))) {
                                Verify(connection, progressIndicator);
                            }
                            else {
                                progressIndicator.ShowMessageBox(XmlLangDictionary.Get("PROCESS_TIMEOUT", "The action timed out without response from device. Please check device status."), XmlLangDictionary.Get("DIALOG_TIMEOUT_TITLE", "Timeout"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            }
                        }
                        progressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_WRITEDEVICE_FIN", "Commission data to device finished."));
                    }
                }
            }
            catch (Exception _ex) {
                progressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = false;
                Trace.Leave("Commissioning");
            }
        }

        /// <summary>
        /// Writes one three-byte commissioning record per instance slot, so record positions equal
        /// instance indexes. It then sends MDSync, waits up to 180 seconds and on success reads
        /// everything back through InputsSynchronize. IsBusy ends false.
        /// </summary>
        public void InputCommissioning(DeviceConnection connection, IProgressIndicator progressIndicator) {
            if (connection == null) {
                return;
            }
            IsBusy = true;
            try {
                Trace.Enter("InputCommissioning");

                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_VALIDATEINPUT", "Validating input types..."));

                progressIndicator.ShowProgress(20, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));

                progressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRITEDEVICE", "Writing to device..."));

                // Create commissioning data 
                byte[] commissioningBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeInputCommissioningTable)];
                using (MemoryStream memComm = new MemoryStream(commissioningBits)) {
                    foreach (DevInputInstance _dii in mDevInputInstances) {
                        // Empty slots and slots whose short address is not below MAX_INPUT_COUNT
                        // still get a record, three UNASSIGNED bytes, to keep positions aligned.
                        if (_dii != null && _dii.ShortAddress < DevInput.MAX_INPUT_COUNT) {
                            if (_dii.LinkedItem != null) {
                                // A linked item that refers back to this instance and is at least
                                // Unassigned writes its ETS index, detail and coded instance
                                // count. Any other linked item writes EMPTY, its ETS index and 0.
                                // An unlinked instance with an original target writes EMPTY, that
                                // target's ETS index and 0.
                                if (_dii.LinkedItem.RefIndex == _dii.Index && _dii.LinkedItem.CommissionFlag >= ControllerItem.CommissioningFlag.Unassigned) {
                                    memComm.WriteByte(_dii.LinkedItem.EtsIndex);
                                    memComm.WriteByte(_dii.LinkedItem.Detail);
                                    memComm.WriteByte(_dii.LinkedItem.CodedEtsInstanceCount);
                                }
                                else {
                                    memComm.WriteByte(EtsInstance.ETS_INST_EMPTY);
                                    memComm.WriteByte(_dii.LinkedItem.EtsIndex);
                                    memComm.WriteByte(0x00);
                                }
                            }
                            else if (_dii.OriginTarget != null) {
                                memComm.WriteByte(EtsInstance.ETS_INST_EMPTY);
                                memComm.WriteByte(_dii.OriginTarget.EtsIndex);
                                memComm.WriteByte(0x00);
                            }
                            else {
                                memComm.WriteByte(EtsInstance.ETS_INST_UNASSIGNED);
                                memComm.WriteByte(EtsInstance.ETS_INST_UNASSIGNED);
                                memComm.WriteByte(EtsInstance.ETS_INST_UNASSIGNED);
                            }
                        }
                        else {
                            memComm.WriteByte(EtsInstance.ETS_INST_UNASSIGNED);
                            memComm.WriteByte(EtsInstance.ETS_INST_UNASSIGNED);
                            memComm.WriteByte(EtsInstance.ETS_INST_UNASSIGNED);
                        }
                    }
                }

                if (connection.WriteProperty(PropertyType.PropertyTypeInputCommissioningTable, commissioningBits, DevInputInstance.MAX_INSTANCE_COUNT)) {
                    progressIndicator.ShowProgress(40, null);
                    System.Threading.Thread.Sleep(500);

                    if (SendCommand(new CommandProp {
                        Cmd = DeviceCommand.MDSync,
                        Param1 = 0,
                        Param2 = 0
                    }, connection)) {
                        if (!WaitForAnswer(connection, 180, progressIndicator, XmlLangDictionary.Get("PROGRESS_SYNCINPUT", "Commissioned inputs...{0}"))) {
                            progressIndicator.ShowMessageBox(XmlLangDictionary.Get("PROCESS_TIMEOUT", "The action timed out without response from device. Please check device status."), XmlLangDictionary.Get("DIALOG_TIMEOUT_TITLE", "Timeout"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        }
                        else {
                            InputsSynchronize(connection, progressIndicator);
                        }
                    }
                    progressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_WRITEDEVICE_FIN", "Commission data to device finished."));
                }
            }
            catch (Exception _ex) {
                progressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = false;
                Trace.Leave("InputCommissioning");
            }
        }

        /// <summary>
        /// Reads the general failure record and then the per-ECG test results. It has no busy flag
        /// and no null check on the connection, and a wrong length returns silently.
        /// </summary>
        public void LoadReportData(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            Trace.Enter("LoadReportData");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_RDREPORTDATA", "Read device test results..."));

            byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeGeneralFailure, 1);
            if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeGeneralFailure)) {
                return;
            }
            // The report is created and notified on first use, and refreshed in place afterwards.
            UIAction.DoInvoke(() => {
                if (mReport == null) {
                    mReport = new Reports.Report(bytes);
                    NotifyPropertyChanged("Report");
                }
                else {
                    mReport.Refresh(bytes);
                }
            });

            bytes = theConnection.ReadProperty(PropertyType.PropertyTypeTestResult, DevECG.MAX_ECG_COUNT);
            if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeTestResult)) {
                return;
            }
            int _num = 0;
            byte[] itemBytes = new byte[DeviceConnection.ByteCount(PropertyType.PropertyTypeTestResult)];
            // Each device ECG's record starts at i × record size. Only device ECGs with a valid
            // ETS index, type 1 or 129, and linked to that ECG both ways are added. Each record is
            // copied into the shared itemBytes buffer before being handed over by reference.
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++, _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeTestResult)) {
                DevECG _dev = this.DevECGs[i];
                if (DevECG.IsValid((byte)_dev.EtsIndex)) {
                    if (_dev.Type == 1 || _dev.Type == 129) {
                        ECG _ecg = this.ECGs[_dev.EtsIndex];
                        if (_ecg.IsAssigned && _ecg.DeviceEcg == _dev) {
                            Array.Copy(bytes, _num, itemBytes, 0, DeviceConnection.ByteCount(PropertyType.PropertyTypeTestResult));
                            UIAction.DoInvoke(() => {
                                this.Report.addReportItem(i, _ecg.Index, _ecg.DisplayName, ref itemBytes);
                            });
                        }
                    }
                }
            }
            itemBytes = null;
            theProgressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_RDREPORTDATA", "Read device test results..."));
            Trace.Leave("LoadReportData");
        }

        /// <summary>
        /// Reads ECG status, group status, runtime counters and group failure counts, in that
        /// order. A length mismatch ends the method and keeps whatever was updated before.
        /// </summary>
        public void UpdateStatusData(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            Trace.Enter("UpdateStatusData");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_RDDEVSTATUSDATA", "Read device status data..."));
            // EVG Status
            byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT);
            if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Status)) {
                return;
            }
            int _num = 0;
            for (int i = 0; i < bytes.Length && i < DevECG.MAX_ECG_COUNT; i++) {
                DevECG _item = mDevEcgs[i];
                DevECG.DeviceStates _state;
                // Enum.TryParse on a numeric string succeeds for any number, also values with no
                // named member, so byte 1 is always stored as the state.
                if (Enum.TryParse<DevECG.DeviceStates>(bytes[_num + 1].ToString(), out _state)) {
                    _item.State = _state;
                }
                // Byte 3 scales to a percentage: 128 gives round(50.2) = 50 and 255 gives 100.
                _item.Value = (byte)Math.Round((100F * bytes[_num + 3]) / 255);
                _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Status);
            }

            bytes = theConnection.ReadProperty(PropertyType.PropertyTypeGroup_Status, Group.MAX_GROUP_COUNT);
            if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeGroup_Status)) {
                return;
            }
            _num = 0;
            for (int i = 0; i < Group.MAX_GROUP_COUNT; i++) {
                Group _grp = mGroupItems[i];

                // Bit 7 of byte 0 flags an exceeded lifetime; byte 3 is the group level scaled as
                // above.
                _grp.LifeTimeExceeded = ((bytes[_num] & 0x80) == 0x80);
                _grp.Value = (byte)Math.Round((100F * bytes[_num + 3]) / 255);
                _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeGroup_Status);
            }

            // EVG Dynamic and Group Dynamic
            bytes = theConnection.ReadProperty(PropertyType.PropertyTypeGroup_Dyn, (ushort)(Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT));
            if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeGroup_Dyn)) {
                return;
            }
            _num = 0;
            for (int i = 0; i < Group.MAX_GROUP_COUNT; i++) {
                Group _grp = mGroupItems[i];

                // The dynamic table holds all group records followed by all device ECG records.
                // Bytes 0 to 3 are a little-endian 32-bit counter and bytes 4 and 5 a
                // little-endian 16-bit one: 10 27 00 00 gives 10000, 3C 00 gives 60.
                uint _bh = (uint)(bytes[_num + 3] << 24 | bytes[_num + 2] << 16 | bytes[_num + 1] << 8 | bytes[_num]);
                ushort _sh = Convert.ToUInt16(bytes[_num + 5] << 8 | bytes[_num + 4]);
                _grp.SetOperationTime(_bh, _sh);
                _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeGroup_Dyn);
            }

            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                DevECG _item = mDevEcgs[i];

                uint _bh = (uint)(bytes[_num + 3] << 24 | bytes[_num + 2] << 16 | bytes[_num + 1] << 8 | bytes[_num]);
                ushort _sh = Convert.ToUInt16(bytes[_num + 5] << 8 | bytes[_num + 4]);
                _item.SetOperationTime(_bh, _sh);
                _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeGroup_Dyn);
            }

            bytes = theConnection.ReadProperty(PropertyType.PropertyTypeGroup_Failure, Group.MAX_GROUP_COUNT);
            if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeGroup_Failure)) {
                return;
            }
            _num = 0;
            for (int i = 0; i < Group.MAX_GROUP_COUNT; i++) {
                Group _grp = mGroupItems[i];

                // Bytes 0 to 4 are stored as raw counts; byte 5 becomes a percentage by the same
                // scaling as the levels.
                _grp.EcgCount = bytes[_num];
                _grp.ConverterCount = bytes[_num + 1];
                _grp.LampFailCount = bytes[_num + 2];
                _grp.EcgFailCount = bytes[_num + 3];
                _grp.ConverterFailCount = bytes[_num + 4];
                _grp.FailRate = (byte)Math.Round((100F * bytes[_num + 5]) / 255);
                _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeGroup_Failure);
            }
            theProgressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_RDDEVSTATUSDATA", "Read device status data..."));
            Trace.Leave("UpdateStatusData");
        }

        /// <summary>
        /// Reads the ECG property table and compares each device ECG's group index, ETS index, type
        /// and subtype with the device, in that priority, reporting one mismatch per ECG. States
        /// are updated regardless of the answers. A Yes to an "Abort?" prompt only suppresses later
        /// prompts; the loop still checks every ECG.
        /// </summary>
        void Verify(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            bool _askUser = true;
            Trace.Enter("Verify");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_VERIFYDATA", "Verify data"));
            byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT);
            if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Prop)) {
                return;
            }
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                int _num = DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Prop) * i;
                DevECG _dev = mDevEcgs[i];
                byte Type = bytes[_num];
                byte SubType = bytes[_num + 1];
                // The group byte is normalized through Group.ToIndex, as in Synchronize and
                // Upload.
                byte GroupIdx = (byte)Group.ToIndex(bytes[_num + 2]);
                byte EtsIdx = bytes[_num + 3];
                if (_dev.IsAssigned) {
                    ECG _ecg = mECGItems[_dev.EtsIndex];
                    // A group mismatch is one side unassigned while the other is assigned, or both
                    // assigned with different indexes. A missing device group gives NotPresent,
                    // anything else NotAssigned.
                    if (((Group.IsUnassigned(_dev.GroupIndex) && Group.IsAssigned(GroupIdx)) || (Group.IsAssigned(_dev.GroupIndex) && Group.IsUnassigned(GroupIdx))) || (Group.IsAssigned(_dev.GroupIndex) && _dev.GroupIndex != GroupIdx)) {
                        _ecg.StateFlag = (GroupIdx == Group.GROUP_MISSING) ? ControllerItem.CommissioningFlag.NotPresent : ControllerItem.CommissioningFlag.NotAssigned;
                        if (_askUser && theProgressIndicator.ShowMessageBox(String.Format(XmlLangDictionary.Get("MSG_VERIFY_GROUP", "Device ECG ({0}): Verification error on group index. Expected {1}, received {2}. Abort?"), _dev.Index, _dev.GroupIndex, GroupIdx), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) {
                            _askUser = false;
                        }
                    }
                    else if (_dev.IsAssigned && _dev.EtsIndex != EtsIdx) {
                        _ecg.StateFlag = ControllerItem.CommissioningFlag.NotAssigned;
                        if (_askUser && theProgressIndicator.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSG_VERIFY_ADR", "Device ECG ({0}): Verfification error on short address. Expected {1}, received {2}. Abort?"), _dev.Index, _dev.EtsIndex, EtsIdx), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) {
                            _askUser = false;
                        }
                    }
                    else if (_dev.Type != Type) {
                        if (_askUser && theProgressIndicator.ShowMessageBox(String.Format(XmlLangDictionary.Get("MSG_VERIFY_TYPE", "Device ECG ({0}): Verification error on type. Expected {1}, received {2}. Abort?"), _dev.Index, _dev.Type, Type), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) {
                            _askUser = false;
                        }
                    }
                    else if (_dev.SubType != SubType) {
                        if (_askUser && theProgressIndicator.ShowMessageBox(String.Format(XmlLangDictionary.Get("MSG_VERIFY_SDT", "Device ECG ({0}): Verification error on subtype. Expected {1}, received {2}. Abort?"), _dev.Index, _dev.SubType, SubType), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) {
                            _askUser = false;
                        }
                    }
                    else {
                        // On a full match the ECG is Assigned when the device reports a real group
                        // or GROUP_SINGLE, otherwise NotAssigned.
                        _ecg.StateFlag = (Group.IsAssigned(GroupIdx) || (GroupIdx == Group.GROUP_SINGLE)) ? ControllerItem.CommissioningFlag.Assigned : ControllerItem.CommissioningFlag.NotAssigned;
                    }
                }
                else if (DevECG.IsValid(EtsIdx) && _dev.GroupIndex != GroupIdx) {
                    // A device ECG not linked locally that reports a valid ETS index and a
                    // different group changes the state of the ECG named by the device.
                    mECGItems[EtsIdx].StateFlag = (GroupIdx == Group.GROUP_MISSING) ? ControllerItem.CommissioningFlag.NotPresent : ControllerItem.CommissioningFlag.NotAssigned;
                    if (_askUser && theProgressIndicator.ShowMessageBox(String.Format(XmlLangDictionary.Get("MSG_VERIFY_GROUP", "Device ECG ({0}): Verification error on group index. Expected {1}, received {2}. Abort?"), _dev.Index, _dev.GroupIndex, GroupIdx), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) {
                        _askUser = false;
                    }
                }
            }
            Trace.Leave("Verify");
        }

        /// <summary>
        /// Reads ECG names in slots twice the reported byte count wide, mirroring WriteEcgNames. A
        /// wrong length leaves all names unchanged and IsBusy returns to its entry value.
        /// </summary>
        public void ReadEcgNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _progress = 36;
                Trace.Enter("ReadEcgNames");
                theProgressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_RDECGNAMES", "Reading ECG names..."));
                byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeEVG_Name, DevECG.MAX_ECG_NAMES);
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Name))
                    return;

                int j = 0;
                foreach (ECG _ecg in mECGItems) {
                    _ecg.Description = Utils.GetItemName(bytes, j, 2 * DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Name));
                    j += 2 * DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Name);
                    theProgressIndicator.ShowProgress(_progress += 1, XmlLangDictionary.Get("PROGRESS_RDECGNAMES", "Reading ECG names..."));
                }
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
            }
            Trace.Leave("ReadEcgNames");
        }

        /// <summary>
        /// Mirrors WriteGroupNames with the same doubled slot width; a wrong length leaves group
        /// names unchanged.
        /// </summary>
        public void ReadGroupNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _progress = 0;
                Trace.Enter("ReadGroupNames");
                theProgressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_RDGROUPNAMES", "Reading Group names..."));

                byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeGroup_Name, Group.MAX_GROUP_NAMES);
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeGroup_Name))
                    return;

                int j = 0;
                foreach (Group _grp in mGroupItems) {
                    _grp.Description = Utils.GetItemName(bytes, j, 2 * DeviceConnection.ByteCount(PropertyType.PropertyTypeGroup_Name));
                    j += 2 * DeviceConnection.ByteCount(PropertyType.PropertyTypeGroup_Name);
                    theProgressIndicator.ShowProgress(_progress += 1, XmlLangDictionary.Get("PROGRESS_RDGROUPNAMES", "Reading Group names..."));
                }
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
            }
            Trace.Leave("ReadGroupNames");
        }

        /// <summary>
        /// Only motion detector names are read back, mirroring WriteInputNames.
        /// </summary>
        public void ReadInputNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _progress = 0;
                Trace.Enter("ReadInputNames");
                theProgressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_RDINPUTNAMES", "Reading Input names..."));

                byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeInputNames, MdInput.MAX_MD_NAMES);
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeInputNames))
                    return;

                int j = 0;
                foreach (MdInput _md in mMotionDetectorItems) {
                    _md.Description = Utils.GetItemName(bytes, j, 2 * DeviceConnection.ByteCount(PropertyType.PropertyTypeInputNames));
                    j += 2 * DeviceConnection.ByteCount(PropertyType.PropertyTypeInputNames);
                    theProgressIndicator.ShowProgress(_progress += 1, XmlLangDictionary.Get("PROGRESS_RDINPUTNAMES", "Reading Input names..."));
                }
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
            }
            Trace.Leave("ReadInputNames");
        }

        /// <summary>
        /// Drops local input links and gives every ETS input its initial properties, then lets
        /// InputsSynchronize rebuild links from the device. InputsSynchronize clears IsBusy before
        /// the entry value is restored here.
        /// </summary>
        public void ReadInputProperties(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            if (theConnection == null) {
                return;
            }
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                Trace.Enter("ReadInputProperties");

                InitDevInputs(true);

                foreach (MdInput item in MDs) {
                    item.InitProperties();
                }
                foreach (BtnInput item in PBs) {
                    item.InitProperties();
                }
                foreach (GenInput item in GIs) {
                    item.InitProperties();
                }

                // only instances will be read to add existing assignments to store
                InputsSynchronize(theConnection, theProgressIndicator);

            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
            }
            Trace.Leave("ReadInputProperties");
        }

        /// <summary>
        /// For each listed input with instances, reads their status records and updates existing
        /// instance objects. Each record has a state in byte 0 and a big-endian value in bytes 1
        /// and 2: 01 2C gives 300. The motion table then feeds each detector's diagnostics.
        /// </summary>
        public void ReadInputStatus(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            if (theConnection == null) {
                return;
            }
            bool _wasBusy = IsBusy;
            IsBusy = true;
            try {
                int _progress = 0;
                int j = 1;

                Trace.Enter("ReadInputStatus");
                theProgressIndicator.ShowProgress(5, XmlLangDictionary.Get("PROGRESS_RDINSTANCE_STATUS", "Reading input instance status..."));

                foreach (DevInput _item in DeviceInputs) {
                    if (_item.HasInstances) {
                        byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeInputStatusTable, (ushort)(_item.StartIndex + 1), (ushort)_item.NumberOfInstances);
                        if (bytes.Length == _item.NumberOfInstances * DeviceConnection.ByteCount(PropertyType.PropertyTypeInputStatusTable)) {
                            for (int i = 0; i < _item.NumberOfInstances; i++) {
                                if (mDevInputInstances[_item.StartIndex + i] != null) {
                                    int _num = i * DeviceConnection.ByteCount(PropertyType.PropertyTypeInputStatusTable);
                                    mDevInputInstances[_item.StartIndex + i].UpdateInstanceStates(bytes[_num], (ushort)(bytes[_num + 2] | (bytes[_num + 1] << 8)));
                                }
                            }
                        }
                        // add progress 
                        _progress = mTotalNumberOfInstances > 0 ? 5 + (70 * j) / mTotalNumberOfInstances : 10 + j;
                        // Progress is 5 + 70 × j / total instances, capped at 80: the 4th input
                        // with 10 instances gives 5 + 28 = 33. Without a total it is 10 + j.
                        if (_progress >= 80) {
                            _progress = 80;
                        }
                        theProgressIndicator.ShowProgress(_progress, XmlLangDictionary.Get("PROGRESS_RDINSTANCE_STATUS", "Reading input instance status..."));
                        j += 1;
                    }
                }

                // With no instance count from an earlier sync, the counter takes the number of
                // inputs read here.
                if (mTotalNumberOfInstances == 0) {
                    mTotalNumberOfInstances = j - 1;
                }

                byte[] bytes2 = theConnection.ReadProperty(PropertyType.PropertyTypeMotionInTable, MdInput.MAX_MD_COUNT);
                if (bytes2.Length != MdInput.MAX_MD_COUNT * DeviceConnection.ByteCount(PropertyType.PropertyTypeMotionInTable)) {
                    return;
                }
                // The timestamp is set only after the motion table arrives with the expected
                // length.
                LastInputSync = DateTime.Now;

                int _val = 0;
                foreach (MdInput _item in mMotionDetectorItems) {
                    byte[] res = new byte[DeviceConnection.ByteCount(PropertyType.PropertyTypeMotionInTable)];
                    Array.Copy(bytes2, _val, res, 0, res.Length);
                    MotionInProp _data = Utils.ToStructure<MotionInProp>(res);
                    _item.SetDiag(_data);
                    theProgressIndicator.ShowProgress(_progress += 1, XmlLangDictionary.Get("PROGRESS_RDINSTANCE_STATUS", "Reading input instance status..."));
                    _val += res.Length;
                }
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = _wasBusy;
            }
            Trace.Leave("ReadInputStatus");
        }

        /// <summary>
        /// Opens its own connection for this device and runs the main overload with keepExisting
        /// and isDeviceMaster both off.
        /// </summary>
        public void Synchronize(IProgressIndicator theProgressIndicator, int theDefaultGroup = 0) {
            using (var _connection = mChannelManager.GetConnection(this.ObjIndex, true)) {
                Synchronize(_connection, theProgressIndicator, theDefaultGroup, false, false);
            }
        }

        /// <summary>
        /// Reads the ECG property table and reconciles every device ECG with local data, then
        /// refreshes status, static data and GTINs. isDeviceMaster starts from blank ECGs and takes
        /// every device link. keepExisting, or a record in theDefaultGroup (one-based, 0 for none),
        /// takes device links for that record. Others are compared with the local plan and may
        /// prompt. Length mismatches return early.
        /// </summary>
        public void Synchronize(DeviceConnection theConnection, IProgressIndicator theProgressIndicator, int theDefaultGroup = 0, bool keepExisting = false, bool isDeviceMaster = false) {
            if (theConnection == null) {
                return;
            }
            IsBusy = true;
            try {
                Trace.Enter("Synchronize");
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));

                theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_READDEVICE", "Reading from device..."));
                byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT);
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Prop)) {
                    return;
                }
                // As device master all ECG links are reset; otherwise only the unassigned list is
                // emptied, since it is rebuilt below.
                if (isDeviceMaster) {
                    InitEcgs();
                }
                else {
                    UnassignedDeviceECGs.Clear();
                }
                // The shared UNASSIGNED and SINGLES group lists are emptied before the links below
                // are rebuilt.
                Group.UNASSIGNED.ECGList.Clear();
                Group.SINGLES.ECGList.Clear();

                int _num = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                    DevECG _devEcg = mDevEcgs[i];
                    // Record layout: byte 0 type, byte 1 subtype, byte 2 group (normalized by
                    // Group.ToIndex), byte 3 ETS index.
                    int _type = bytes[_num];
                    byte _subtype = bytes[_num + 1];
                    int _groupIdx = Group.ToIndex(bytes[_num + 2]);
                    int _etsIdx = bytes[_num + 3];

                    _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Prop);
                    // An invalid group resets the device ECG, keeps its type and subtype, and
                    // marks it missing with no ETS index.
                    if (!Group.IsValid(_groupIdx)) {
                        _devEcg.Init();
                        _devEcg.Type = _type;
                        _devEcg.SubType = _subtype;
                        _devEcg.EtsIndex = DevECG.UNASSIGNED_ADDR;
                        _devEcg.GroupIndex = Group.GROUP_MISSING;
                    }
                    else if (_groupIdx == Group.GROUP_UNASSIGNED) // 255
                    {
                        // A device ECG without a group keeps its reported ETS index and is listed
                        // as unassigned.
                        _devEcg.Type = _type;
                        _devEcg.SubType = _subtype;
                        _devEcg.EtsIndex = _etsIdx;
                        _devEcg.GroupIndex = _groupIdx;

                        ListDeviceEcg(_devEcg);
                    }
                    else if (isDeviceMaster | keepExisting || (theDefaultGroup > 0 && _groupIdx == theDefaultGroup - 1)) {
                        // theDefaultGroup 3 takes over records reporting group index 2. Single
                        // device ECGs with an in-range ETS index link directly and leave any
                        // group. Grouped ones link and join their group, and out-of-range ETS
                        // indexes reset the device ECG to unassigned.
                        if (_groupIdx == Group.GROUP_SINGLE && _etsIdx < DevECG.MAX_ECG_COUNT) {
                            _devEcg.Type = _type;
                            _devEcg.SubType = _subtype;
                            _devEcg.EtsIndex = _etsIdx;
                            _devEcg.GroupIndex = _groupIdx;
                            ECG _etsEcg = mECGItems[_devEcg.EtsIndex];
                            _etsEcg.UnlinkGroup();
                            _etsEcg.DeviceEcg = _devEcg;
                            _etsEcg.StateFlag = ControllerItem.CommissioningFlag.Assigned;
                        }
                        else {
                            _devEcg.Type = _type;
                            _devEcg.SubType = _subtype;
                            _devEcg.EtsIndex = _etsIdx;
                            _devEcg.GroupIndex = _groupIdx;
                            if (_devEcg.EtsIndex < DevECG.MAX_ECG_COUNT) {
                                ECG _etsEcg = mECGItems[_devEcg.EtsIndex];
                                Group _group = mGroupItems[_devEcg.GroupIndex];
                                _etsEcg.DeviceEcg = _devEcg;
                                _group.AddECG(_etsEcg);
                                _etsEcg.StateFlag = ControllerItem.CommissioningFlag.Assigned;
                            }
                            else {
                                _devEcg.Init();
                                _devEcg.Type = _type;
                                _devEcg.SubType = _subtype;
                                _devEcg.EtsIndex = DevECG.UNASSIGNED_ADDR;
                                _devEcg.GroupIndex = Group.GROUP_UNASSIGNED;
                                ListDeviceEcg(_devEcg);
                            }
                        }
                    }
                    else {
                        ECG _ecg = null;
                        if (_devEcg.EtsIndex < DevECG.MAX_ECG_COUNT) {
                            _ecg = mECGItems[_devEcg.EtsIndex];
                            // If the local ECG at the device ECG's previous ETS index still links
                            // back and is Assigned or PlanAssign, the local plan is kept. The
                            // exception is an Assigned ECG whose device reports different data,
                            // which triggers a prompt.
                            if (_ecg.DeviceEcg == _devEcg) {
                                if (_ecg.StateFlag == ControllerItem.CommissioningFlag.Assigned || _ecg.StateFlag == ControllerItem.CommissioningFlag.PlanAssign) {
                                    if (_ecg.StateFlag == ControllerItem.CommissioningFlag.Assigned && (_devEcg.GroupIndex != _groupIdx || _devEcg.EtsIndex != _etsIdx || _devEcg.Type != _type || _devEcg.SubType != _subtype)) {
                                        String _msg = String.Format(Localization.XmlLangDictionary.Get("MSGBOX_VALIDATION_ERR", "Validation error on ECG {0}.\nDo you want to overwrite ECG data?"), _ecg.Number);
                                        theProgressIndicator.LogMessage(_msg);
                                        System.Windows.MessageBoxResult _rslt = theProgressIndicator.ShowMessageBox(_msg, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Warning);
                                        // Cancel marks the ECG PlanAssign and ends the record
                                        // loop, leaving later device ECGs unprocessed; the
                                        // reconciliation below still runs. No keeps local data,
                                        // and Yes takes the device data and relinks through
                                        // AssignEcg, which marks PlanAssign.
                                        if (_rslt == System.Windows.MessageBoxResult.Cancel) {
                                            _ecg.StateFlag = ControllerItem.CommissioningFlag.PlanAssign; // device has different data
                                            break;
                                        }
                                        else if (_rslt != System.Windows.MessageBoxResult.Yes) {
                                            continue;
                                        }
                                        _devEcg.Type = _type;
                                        _devEcg.SubType = _subtype;
                                        _devEcg.EtsIndex = _etsIdx;
                                        _devEcg.GroupIndex = _groupIdx;
                                        AssignEcg(_ecg, _devEcg);
                                    }
                                    continue;
                                }
                            }
                            else if (!_ecg.IsAssigned && _ecg.StateFlag == ControllerItem.CommissioningFlag.PlanUnassign) {
                                // An ECG pending unassignment keeps its device ECG unlinked:
                                // device data is taken, but it is listed as unassigned.
                                _devEcg.Type = _type;
                                _devEcg.SubType = _subtype;
                                _devEcg.EtsIndex = _etsIdx;
                                _devEcg.GroupIndex = Group.GROUP_UNASSIGNED;
                                ListDeviceEcg(_devEcg);
                                continue;
                            }
                        }

                        // Any other case resets the device ECG, takes the reported type, subtype
                        // and ETS index, and lists it unassigned.
                        _devEcg.Init();
                        _devEcg.Type = _type;
                        _devEcg.SubType = _subtype;
                        _devEcg.EtsIndex = _etsIdx;
                        _devEcg.GroupIndex = Group.GROUP_UNASSIGNED;

                        ListDeviceEcg(_devEcg);
                        continue;
                    }
                }

                // Links that no longer hold are dropped: Assigned ones without a matching link,
                // PlanAssign ones never linked, and PlanUnassign ones still linked. Such ECGs
                // become NotAssigned when they have a type and a group other than missing, else
                // NotPresent.
                if (!isDeviceMaster) {
                    foreach (ECG _ecg in mECGItems) {
                        if (_ecg.StateFlag == ControllerItem.CommissioningFlag.Assigned) {
                            if (!_ecg.IsAssigned || _ecg.Index != _ecg.DeviceEcg.EtsIndex) {
                                _ecg.DeviceEcg = null;
                                _ecg.StateFlag = (_ecg.Type >= 0 && _ecg.GroupIndex != Group.GROUP_MISSING) ? ControllerItem.CommissioningFlag.NotAssigned : ControllerItem.CommissioningFlag.NotPresent;
                            }
                        }
                        else if (_ecg.StateFlag == ControllerItem.CommissioningFlag.PlanAssign) {
                            if (!_ecg.IsAssigned) {
                                _ecg.StateFlag = (_ecg.Type >= 0 && _ecg.GroupIndex != Group.GROUP_MISSING) ? ControllerItem.CommissioningFlag.NotAssigned : ControllerItem.CommissioningFlag.NotPresent;
                            }
                        }
                        else if (_ecg.StateFlag == ControllerItem.CommissioningFlag.PlanUnassign) {
                            if (_ecg.IsAssigned) {
                                _ecg.DeviceEcg = null;
                                _ecg.StateFlag = (_ecg.Type >= 0 && _ecg.GroupIndex != Group.GROUP_MISSING) ? ControllerItem.CommissioningFlag.NotAssigned : ControllerItem.CommissioningFlag.NotPresent;
                            }
                        }


                        if (_ecg.IsAssigned) {
                            // Any remaining link whose device ECG does not point back, or has a
                            // group index above GROUP_UNASSIGNED, is removed with the same state
                            // rule.
                            if (_ecg.Index != _ecg.DeviceEcg.EtsIndex || _ecg.DeviceEcg.GroupIndex > Group.GROUP_UNASSIGNED) {
                                _ecg.DeviceEcg = null;
                                _ecg.StateFlag = (_ecg.Type >= 0 && _ecg.GroupIndex != Group.GROUP_MISSING) ? ControllerItem.CommissioningFlag.NotAssigned : ControllerItem.CommissioningFlag.NotPresent;
                            }
                        }
                    }
                }
                // EVG Status
                bytes = theConnection.ReadProperty(PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT);
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Status)) {
                    return;
                }
                _num = 0;
                for (int i = 0; i < bytes.Length && i < DevECG.MAX_ECG_COUNT; i++) {
                    DevECG _item = mDevEcgs[i];
                    DevECG.DeviceStates _state;
                    if (Enum.TryParse<DevECG.DeviceStates>(bytes[_num + 1].ToString(), out _state)) {
                        _item.State = _state;
                    }

                    _item.Value = (Byte)Math.Round((100F * bytes[_num + 3]) / 255);
                    _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Status);
                }

                // EVG Static
                bytes = theConnection.ReadProperty(PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT);
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Static)) {
                    return;
                }
                _num = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                    DevECG _dev = mDevEcgs[i];
                    // Static record: bytes 0 to 2 hold a big-endian long address (12 34 56 gives
                    // 0x123456) and byte 3 the minimum value. Bytes 4 and 5 and bytes 6 and 7 are
                    // little-endian colour temperatures (70 17 gives 6000).
                    _dev.LongAddress = bytes[_num] << 16 | bytes[_num + 1] << 8 | bytes[_num + 2];
                    _dev.MinValue = bytes[_num + 3];
                    _dev.MinColorTemp = (ushort)((bytes[_num + 5] << 8) | bytes[_num + 4]);
                    _dev.MaxColorTemp = (ushort)((bytes[_num + 7] << 8) | bytes[_num + 6]);
                    _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Static);
                }

                // GTIN
                bytes = theConnection.ReadProperty(PropertyType.PropertyTypeGTIN, DevECG.MAX_ECG_COUNT);
                if (bytes.Length != DevECG.MAX_ECG_COUNT * DeviceConnection.ByteCount(PropertyType.PropertyTypeGTIN))
                    return;

                _num = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                    // Each GTIN is taken from six bytes per record through Utils.ToUInt64.
                    mDevEcgs[i].GTIN = Utils.ToUInt64(bytes, _num, 6);
                    _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeGTIN);
                }

            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = false;
            }
            Trace.Leave("Synchronize");
        }

        /// <summary>
        /// Rebuilds device inputs and instances from the device in four steps: the input table,
        /// each input's instance records with links and states, input GTINs, and motion detector
        /// constant light settings. IsBusy ends false regardless of its entry value.
        /// </summary>
        public void InputsSynchronize(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            if (theConnection == null) {
                return;
            }

            IsBusy = true;
            try {
                Trace.Enter("InputsSynchronize");
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));

                // Input Table
                byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeInputTable, DevInput.MAX_INPUT_COUNT);
                byte[] res = new byte[DeviceConnection.ByteCount(PropertyType.PropertyTypeInputTable)];
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeInputTable)) {
                    return;
                }

                DeviceInputs.Clear(); // Device sync

                foreach (MdInput _item in MDs) {
                    _item.CanCalibrate = false;
                }

                for (int i = 0; i < mDevInputs.Length; i++) {
                    Array.Copy(bytes, i * res.Length, res, 0, res.Length);
                    DevInputProp _data = Utils.ToStructure<DevInputProp>(res);
                    DevInput _item = mDevInputs[i];
                    // Inputs reporting an unassigned or zero instance count, or a start index past
                    // MAX_INSTANCE_VAL, are reset. Others take the record and are listed, with the
                    // loop index i passed as the progress value.
                    if (_data.InstanceCount == DevInput.INPUT_UNASSIGNED || _data.InstanceCount == 0 || _data.StartIdx >= DevInputInstance.MAX_INSTANCE_VAL) {
                        _item.Init();
                    }
                    else {
                        _item.AssignProperty(_data);
                        DeviceInputs.Add(_item);
                        NotifyPropertyChanged("DeviceInputs");
                        theProgressIndicator.ShowProgress(i, XmlLangDictionary.Get("PROGRESS_RDINPUTS", "Reading inputs configuration..."));
                    }
                }

                foreach (DevInput item in DeviceInputs) {
                    if (item.NumberOfInstances > 0) {
                        // Instance records are read from the one-based position StartIndex + 1.
                        bytes = theConnection.ReadProperty(PropertyType.PropertyTypeInstanceTable, (ushort)(item.StartIndex + 1), (ushort)(item.NumberOfInstances));
                        if (bytes.Length == item.NumberOfInstances * DeviceConnection.ByteCount(PropertyType.PropertyTypeInstanceTable)) {
                            for (int j = 0; j < item.NumberOfInstances; j++) {
                                int k = j * DeviceConnection.ByteCount(PropertyType.PropertyTypeInstanceTable);
                                // INST_LAST ends that input's records. A record for another input
                                // index is skipped but still counted.
                                if (bytes[k] == DevInputInstance.INST_LAST) {
                                    break;
                                }
                                if (item.Index == bytes[k]) {
                                    // Byte 4 packs the input type in bits 0 to 2 and the index
                                    // within that type in bits 3 to 7, so 0x0A gives type 2 and
                                    // index 1. Byte 5 is the item reference decoded by
                                    // EtsInputInstanceOf.
                                    IEtsInput _item = EtsInputInstanceOf(bytes[k + 4] & 0x07, bytes[k + 4] >> 3 & 0x1F, bytes[k + 5], out EtsInputController _ctrl);

                                    // Instance objects are created once and updated in place
                                    // afterwards, so existing links to them stay valid.
                                    if (mDevInputInstances[item.StartIndex + j] == null) {
                                        mDevInputInstances[item.StartIndex + j] = new DevInputInstance(item.StartIndex + j, bytes[k], bytes[k + 1], bytes[k + 2], bytes[k + 3], _item);
                                    }
                                    else {
                                        mDevInputInstances[item.StartIndex + j].UpdateInstance(bytes[k], bytes[k + 1], bytes[k + 2], bytes[k + 3], _item);
                                    }

                                    if (_item != null) {
                                        _item.SetCodedInstanceCount(bytes[k + 6]);
                                        // Pending assignments and exchanges become Assigned. A
                                        // pending unassignment with a RefIndex below
                                        // ETS_INST_EMPTY becomes Assigned when RefIndex equals
                                        // OriginIndex, otherwise Unassigned.
                                        if (_item.CommissionFlag == ControllerItem.CommissioningFlag.PlanAssign || _item.CommissionFlag == ControllerItem.CommissioningFlag.PlanExchange) {
                                            _item.CommissionFlag = ControllerItem.CommissioningFlag.Assigned;
                                        }
                                        else if (_item.CommissionFlag == ControllerItem.CommissioningFlag.PlanUnassign) {
                                            if (_item.RefIndex >= 0 && _item.RefIndex < EtsInstance.ETS_INST_EMPTY) {
                                                _item.CommissionFlag = (_item.RefIndex == _item.OriginIndex) ? ControllerItem.CommissioningFlag.Assigned : ControllerItem.CommissioningFlag.Unassigned;
                                            }
                                        }
                                        else if (_item.CommissionFlag == ControllerItem.CommissioningFlag.NotAssigned) {
                                            // A NotAssigned item whose original instance is this
                                            // slot is relinked to it and marked Assigned;
                                            // otherwise the slot's link is cleared.
                                            if (_item.OriginIndex >= 0 && _item.OriginIndex < EtsInstance.ETS_INST_EMPTY && _item.OriginIndex == item.StartIndex + j) {
                                                _item.AssignTo(item.StartIndex + j);
                                                _item.CommissionFlag = ControllerItem.CommissioningFlag.Assigned;
                                            }
                                            else {
                                                mDevInputInstances[item.StartIndex + j].SetLink(null);
                                            }
                                        }
                                        // _ctrl is non-null here because EtsInputInstanceOf
                                        // returns an item only after setting its controller.
                                        _ctrl.SyncInstance(_item);
                                    }

                                    // This instance's status record is read on its own: byte 0
                                    // state, bytes 1 and 2 a big-endian value.
                                    byte[] bytes2 = theConnection.ReadProperty(PropertyType.PropertyTypeInputStatusTable, (ushort)(item.StartIndex + j + 1), 1);
                                    if (bytes2.Length == DeviceConnection.ByteCount(PropertyType.PropertyTypeInputStatusTable)) {
                                        mDevInputInstances[item.StartIndex + j].UpdateInstanceStates(bytes2[0], (ushort)((bytes2[1] << 8) | bytes2[2]));
                                    }
                                }
                                mTotalNumberOfInstances++;
                            }
                        }
                    }
                }

                // GTIN
                bytes = theConnection.ReadProperty(PropertyType.PropertyTypeGTIN, (ushort)(DevECG.MAX_ECG_COUNT + 1), DevInput.MAX_INPUT_COUNT);
                // Input GTIN records start after the ECG records, at one-based position
                // MAX_ECG_COUNT + 1, and are located by the input's Index.
                if (bytes.Length != DevInput.MAX_INPUT_COUNT * DeviceConnection.ByteCount(PropertyType.PropertyTypeGTIN))
                    return;

                foreach (DevInput item in DeviceInputs) {
                    if (item != null && item.NumberOfInstances > 0) {
                        item.GTIN = Utils.ToUInt64(bytes, item.Index * DeviceConnection.ByteCount(PropertyType.PropertyTypeGTIN), 6);
                    }
                }

                // Const Light Settings and memory offsets for each detector
                bytes = theConnection.ReadProperty(PropertyType.PropertyTypeConstLightTable, 1, MdInput.MAX_MD_COUNT);
                // Reverses WriteConstLightTable: byte 128 gives round(50.2) = 50 %, and the 16-bit
                // values are byte-swapped back. A record written as all 0xFF reads back as 100 %
                // light and 0xFFFF values.
                res = new byte[DeviceConnection.ByteCount(PropertyType.PropertyTypeConstLightTable)];

                for (int i = 0; i < MDs.Count; i++) {
                    Array.Copy(bytes, i * res.Length, res, 0, res.Length);
                    ConstLightProp _data = Utils.ToStructure<ConstLightProp>(res);
                    MDs[i].MinLightValue = (byte)Math.Round(_data.ValMin * 100D / 255);
                    MDs[i].MaxLightValue = (byte)Math.Round(_data.ValMax * 100D / 255);
                    MDs[i].MinMeasuredValue = (ushort)(((_data.MeasuredMin & 0xFF00) >> 8) | ((_data.MeasuredMin & 0xFF) << 8));
                    MDs[i].MaxMeasuredValue = (ushort)(((_data.MeasuredMax & 0xFF00) >> 8) | ((_data.MeasuredMax & 0xFF) << 8));
                    MDs[i].MinBrightnessValue = (ushort)(((_data.BrightnessMin & 0xFF00) >> 8) | ((_data.BrightnessMin & 0xFF) << 8));
                    MDs[i].MaxBrightnessValue = (ushort)(((_data.BrightnessMax & 0xFF00) >> 8) | ((_data.BrightnessMax & 0xFF) << 8));
                }

                NotifyPropertyChanged("MDs");
                NotifyPropertyChanged("PBs");
                NotifyPropertyChanged("GIs");
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = false;
            }
            Trace.Leave("InputsSynchronize");
        }

        /// <summary>
        /// Treats the device as the only source. It clears ECG links, rebuilds them from the
        /// property table, reads status and static data and refreshes FxECGs. Inputs, scenes,
        /// effects and templates follow. The nested readers toggle IsBusy themselves, and the final
        /// finally clears it.
        /// </summary>
        public void Upload(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            if (theConnection == null) {
                return;
            }
            IsBusy = true;
            try {
                Trace.Enter("Upload");

                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));

                InitEcgs();

                theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_READDEVICE", "Reading from device..."));
                byte[] bytes = theConnection.ReadProperty(PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT);
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Prop)) {
                    return;
                }

                UnassignedDeviceECGs.Clear();

                Group.UNASSIGNED.ECGList.Clear();
                Group.SINGLES.ECGList.Clear();

                int _num = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                    DevECG _dev = mDevEcgs[i];

                    int _type = bytes[_num];
                    byte _subtype = bytes[_num + 1];
                    int _groupidx = Group.ToIndex(bytes[_num + 2]);
                    int _etsidx = bytes[_num + 3];

                    _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Prop);
                    // Invalid groups mark the device ECG missing. For a group index that
                    // Group.IsUnassigned accepts, GROUP_SINGLE with an in-range ETS index links
                    // directly and other cases are listed unassigned. Grouped ECGs with an
                    // in-range ETS index link and join the group; otherwise they reset and are
                    // listed unassigned.
                    if (!Group.IsValid(_groupidx)) {
                        _dev.Init();
                        _dev.Type = _type;
                        _dev.SubType = _subtype;
                        _dev.EtsIndex = DevECG.UNASSIGNED_ADDR;
                        _dev.GroupIndex = Group.GROUP_MISSING;
                    }
                    else if (Group.IsUnassigned(_groupidx)) {
                        _dev.Type = _type;
                        _dev.SubType = _subtype;
                        _dev.EtsIndex = _etsidx;
                        _dev.GroupIndex = _groupidx;
                        if (_groupidx == Group.GROUP_SINGLE && _dev.EtsIndex < DevECG.MAX_ECG_COUNT) {
                            ECG _etsecg = mECGItems[_dev.EtsIndex];
                            _etsecg.UnlinkGroup();
                            _etsecg.DeviceEcg = _dev;
                            _etsecg.StateFlag = ControllerItem.CommissioningFlag.Assigned;
                        }
                        else {
                            ListDeviceEcg(_dev);
                        }
                    }
                    else {
                        _dev.Type = _type;
                        _dev.SubType = _subtype;
                        _dev.EtsIndex = _etsidx;
                        _dev.GroupIndex = _groupidx;
                        if (_dev.EtsIndex < DevECG.MAX_ECG_COUNT) {
                            ECG _etsecg = mECGItems[_dev.EtsIndex];
                            Group _group = mGroupItems[_dev.GroupIndex];
                            _etsecg.DeviceEcg = _dev;
                            _group.AddECG(_etsecg);
                            _etsecg.StateFlag = ControllerItem.CommissioningFlag.Assigned;
                        }
                        else {
                            _dev.Init();
                            _dev.Type = _type;
                            _dev.SubType = _subtype;
                            _dev.EtsIndex = DevECG.UNASSIGNED_ADDR;
                            _dev.GroupIndex = Group.GROUP_UNASSIGNED;
                            ListDeviceEcg(_dev);
                        }
                    }
                }

                // EVG Status
                bytes = theConnection.ReadProperty(PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT);
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Status)) {
                    return;
                }
                _num = 0;
                for (int i = 0; i < bytes.Length && i < DevECG.MAX_ECG_COUNT; i++) {
                    DevECG _dev = this.DevECGs[i];

                    DevECG.DeviceStates _state;
                    if (Enum.TryParse<DevECG.DeviceStates>(bytes[_num + 1].ToString(), out _state)) {
                        _dev.State = _state;
                    }

                    _dev.Value = (byte)Math.Round((100F * bytes[_num + 3]) / 255);
                    _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Status);
                }

                // EVG Static
                bytes = theConnection.ReadProperty(PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT);
                if (bytes.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Static)) {
                    return;
                }
                _num = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                    DevECG _dev = mDevEcgs[i];
                    _dev.LongAddress = bytes[_num] << 16 | bytes[_num + 1] << 8 | bytes[_num + 2];
                    _dev.MinValue = bytes[_num + 3];
                    _dev.MinColorTemp = (ushort)((bytes[_num + 5] << 8) | bytes[_num + 4]);
                    _dev.MaxColorTemp = (ushort)((bytes[_num + 7] << 8) | bytes[_num + 6]);
                    _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Static);
                }

                // ECGs left without a device ECG are reset; linked ones and their device ECGs
                // re-raise their notifications so the views match the new data.
                foreach (ECG _ecg in mECGItems) {
                    if (_ecg.DeviceEcg == null) {
                        _ecg.Init();
                    }
                    else {
                        // make view mathing, etc
                        _ecg.DeviceEcg.DispatchNotifications();
                        _ecg.DispatchNotifications();
                    }
                }

                // Rebuilds FxECGs with a notification and reattaches the change handlers that
                // InitEcgs detached.
                InitFxECGList(true);
                this.ReadInputProperties(theConnection, theProgressIndicator);

                // ReadScenes and ReadEffects run with their default waitOnConfirmation of true,
                // leaving IsBusy set until this method's finally clears it.
                ReadScenes(theConnection, theProgressIndicator);
                ReadEffects(theConnection, theProgressIndicator);
                ReadTemplates(theConnection, theProgressIndicator);
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = false;
            }
            Trace.Leave("Upload");
        }

        /// <summary>
        /// Sends EasyReplacement on its own connection and waits up to 60 seconds. A 0 answer runs
        /// a full Synchronize on the same connection. A three-byte error answer either shows a
        /// localized message or re-reads ECG static data. No answer shows the timeout message.
        /// </summary>
        public void EasyReplace(IProgressIndicator theProgressIndicator) {
            IsBusy = true;
            try {
                Trace.Enter("EasyReplace");
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                using (var _connection = mChannelManager.GetConnection(ObjIndex, true)) {
                    theProgressIndicator.LogMessage(XmlLangDictionary.Get("LOG_EXEC_EASYREPLACE", "Executing easy replacement action"));
                    if (SendCommand(new CommandProp {
                        Cmd = DeviceCommand.EasyReplacement,
                        Param1 = 0,
                        Param2 = 0
                    }, _connection)) {
                        byte[] bytes = null;
                        if (WaitForResult(_connection, 60, theProgressIndicator, out bytes)) {
                            this.Synchronize(_connection, theProgressIndicator, 0, false, false);
                        }
                        else if (bytes != null && bytes.Length == 3) {
                            byte _rsp = bytes[1];

                            // Response codes from DimmerSelectionActivated to
                            // NoReplacementPossible, inclusive, show the message keyed by the enum
                            // description; other codes re-read static data.
                            if (_rsp >= (byte)EasyReplaceResponse.DimmerSelectionActivated && _rsp <= (byte)EasyReplaceResponse.NoReplacementPossible) {

                                String _key = Utils.GetEnumDescription((EasyReplaceResponse)_rsp);
                                theProgressIndicator.ShowMessageBox(XmlLangDictionary.Get(_key, _key), XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                            }
                            else {
                                byte[] bytes2 = _connection.ReadProperty(PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT);
                                if (bytes2.Length != DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Static)) {
                                    return;
                                }
                                int _num = 0;
                                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++) {
                                    DevECG _dev = mDevEcgs[i];
                                    _dev.LongAddress = bytes2[_num] << 16 | bytes2[_num + 1] << 8 | bytes2[_num + 2];
                                    _dev.MinValue = bytes2[_num + 3];
                                    _dev.MinColorTemp = (ushort)((bytes2[_num + 5] << 8) | bytes2[_num + 4]);
                                    _dev.MaxColorTemp = (ushort)((bytes2[_num + 7] << 8) | bytes2[_num + 6]);
                                    _num += DeviceConnection.ByteCount(PropertyType.PropertyTypeEVG_Static);
                                }
                            }
                        }
                        else {
                            theProgressIndicator.ShowMessageBox(XmlLangDictionary.Get("PROCESS_TIMEOUT", "The action timed out without response from device. Please check device status."), XmlLangDictionary.Get("DIALOG_TIMEOUT_TITLE", "Timeout"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        }
                    }
                }
            }
            catch (Exception _ex) {
                theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Packs each device ECG's static struct into one table and writes it in one call, without
        /// a busy flag or null check on the connection.
        /// </summary>
        public void WriteEcgStaticData(DeviceConnection theConnection, IProgressIndicator theProgressIndicator) {
            Trace.Enter("WriteEcgStaticData");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRSTATICDATA", "Write ECG static data"));
            byte[] devEcgStaticBits = new byte[DeviceConnection.ByteCountTotal(PropertyType.PropertyTypeEVG_Static)];
            using (MemoryStream _stream = new MemoryStream(devEcgStaticBits)) {
                foreach (DevECG _item in this.DevECGs) {
                    byte[] _tmp = Utils.ToByteArray(_item.ToStaticProperty());
                    _stream.Write(_tmp, 0, _tmp.Length);
                }
            }
            theConnection.WriteProperty(PropertyType.PropertyTypeEVG_Static, devEcgStaticBits, DevECG.MAX_ECG_COUNT);
            Trace.Leave("WriteEcgStaticData");
        }

        /// <summary>
        /// Builds the XML document whose root and section names Initialize reads. Root attributes
        /// hold device name, CanRestore, individual address, project name, type token, assembly
        /// version and the ECG and motion detector counts. The project name is empty without a
        /// context or project. For export, scenes, effects and templates are flagged when they have
        /// content, otherwise by their dirty flags.
        /// </summary>
        public System.Xml.XmlDocument Serialize(bool isForExport = false) {
            Trace.Enter("Serialize");
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement(XML_ROOTNAME);

            string projectName = mChannelManager.Context != null && mChannelManager.Context.Project != null ? mChannelManager.Context.Project.Name : string.Empty;

            _root.SetAttribute("Name", mChannelManager.DeviceName);
            _root.SetAttribute(XML_ATTR_CANRESTORE, CanRestore.ToString());
            _root.SetAttribute("IndividualAddress", mChannelManager.BaseDevice.IndividualAddressString);
            _root.SetAttribute("Project", projectName);
            _root.SetAttribute("type", XML_ATTR_TYPTOKEN);
            _root.SetAttribute("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            _root.SetAttribute(XML_ATTR_NUMECGS, mChannelManager.NumOfEcgs.ToString());
            _root.SetAttribute(XML_ATTR_NUMMDS, mChannelManager.NumOfMotionDetectors.ToString());

            _xmlDoc.AppendChild(_root);

            XmlElement _node = _xmlDoc.CreateElement(XML_NODE_GROUPS);
            _root.AppendChild(_node);
            foreach (Group _grp in this.Groups) {
                if (_grp.Index < Group.MAX_GROUP_COUNT) {
                    XmlNode _gNode = _grp.ToXml(this, _xmlDoc);
                    if (_gNode != null) {
                        _node.AppendChild(_gNode);
                    }
                }
            }

            _node = _xmlDoc.CreateElement(XML_NODE_DEVECGS);
            _root.AppendChild(_node);

            foreach (DevECG _dev in this.mDevEcgs) {
                // Device ECGs marked missing are left out.
                if (_dev.Index < DevECG.MAX_ECG_COUNT && _dev.GroupIndex != Group.GROUP_MISSING) {
                    XmlNode _dNode = _dev.ToXml(this, _xmlDoc);
                    if (_dNode != null) {
                        _node.AppendChild(_dNode);
                    }
                }
            }

            _node = _xmlDoc.CreateElement(XML_NODE_ECGS);
            _root.AppendChild(_node);
            foreach (ECG _ecg in this.ECGs) {
                if (_ecg.Index < DevECG.MAX_ECG_COUNT) {
                    XmlNode _eNode = _ecg.ToXml(this, _xmlDoc);
                    if (_eNode != null) {
                        _node.AppendChild(_eNode);
                    }
                }
            }

            _node = _xmlDoc.CreateElement(XML_NODE_MDS);
            _root.AppendChild(_node);
            foreach (MdInput _md in this.MDs) {
                if (_md.Index < MdInput.MAX_MD_COUNT) {
                    XmlNode _mNode = _md.ToXml(this, _xmlDoc);
                    if (_mNode != null) {
                        _node.AppendChild(_mNode);
                    }
                }
            }

            // Push button and generic input sections are written only under the same switches that
            // Initialize checks when reading them.
            if (this.ChannelManager.EnablePushButtons) {
                _node = _xmlDoc.CreateElement(XML_NODE_PBS);
                _root.AppendChild(_node);
                foreach (BtnInput _pb in this.PBs) {
                    if (_pb.Index < BtnInput.MAX_BTN_COUNT) {
                        XmlNode _pNode = _pb.ToXml(this, _xmlDoc);
                        if (_pNode != null) {
                            _node.AppendChild(_pNode);
                        }
                    }
                }
            }

            if (!this.ChannelManager.DisableGenericInputs) {
                _node = _xmlDoc.CreateElement(XML_NODE_GIS);
                _root.AppendChild(_node);
                foreach (GenInput _gi in this.GIs) {
                    if (_gi.Index < GenInput.MAX_GI_COUNT) {
                        XmlNode _giNode = _gi.ToXml(this, _xmlDoc);
                        if (_giNode != null) {
                            _node.AppendChild(_giNode);
                        }
                    }
                }
            }

            _node = _xmlDoc.CreateElement(XML_NODE_INPUTS);
            _root.AppendChild(_node);
            foreach (DevInput _inp in this.mDevInputs) {
                // Only inputs with a long address below LONGADR_UNASSIGNED are written.
                if (_inp != null && _inp.LongAddress < DevInput.LONGADR_UNASSIGNED) {
                    XmlNode _iNode = _inp.ToXml(this, _xmlDoc);
                    if (_iNode != null) {
                        _node.AppendChild(_iNode);
                    }
                }
            }

            _node = _xmlDoc.CreateElement(XML_NODE_SCENES);
            _root.AppendChild(_node);
            foreach (Dalie64.DcaApp.Scenes.Scene _scene in this.Scenes) {
                if (_scene != null) {
                    // The flag handed to ToExtendedXml is content-based for export and the dirty
                    // state otherwise.
                    bool isDirty = isForExport ? _scene.Items.Count > 0 : _scene.IsDirty;
                    XmlNode _sNode = _scene.ToExtendedXml(this, _xmlDoc, isDirty);
                    if (_sNode != null) {
                        _node.AppendChild(_sNode);
                    }
                }
            }

            _node = _xmlDoc.CreateElement(XML_NODE_EFFECTS);
            _root.AppendChild(_node);
            foreach (Dalie64.DcaApp.Effects.Effect _efx in this.Effects) {
                if (_efx != null) {
                    bool isDirty = isForExport ? _efx.Steps.Count > 0 : _efx.IsDirty;
                    XmlNode _eNode = _efx.ToExtendedXml(this, _xmlDoc, isDirty);
                    if (_eNode != null) {
                        _node.AppendChild(_eNode);
                    }
                }
            }
            if (this.Templates != null && this.Templates.Count > 0) {
                _node = _xmlDoc.CreateElement(XML_NODE_TEMPLATES);
                _root.AppendChild(_node);
                foreach (Dalie64.DcaApp.Templates.Tpl _tpl in this.Templates) {
                    if (_tpl != null) {
                        bool isDirty = isForExport ? _tpl.Commands.Count > 0 : _tpl.IsDirty;
                        XmlNode _iNode = _tpl.ToExtendedXml(this, _xmlDoc, isDirty);
                        if (_iNode != null) {
                            _node.AppendChild(_iNode);
                        }
                    }
                }
            }
            Trace.Leave("Serialize");
            return _xmlDoc;
        }

        /// <summary>
        /// Builds a diagnostic document with device identity, the motion detector count, configured
        /// inputs, and motion detectors serialized with the extra true flag; it holds no ECG, group
        /// or scene data.
        /// </summary>
        public System.Xml.XmlDocument SerializeDiag() {
            Trace.Enter("SerializeDiag");
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement(XML_DIAGNAME);

            string projectName = mChannelManager.Context != null && mChannelManager.Context.Project != null ? mChannelManager.Context.Project.Name : string.Empty;

            _root.SetAttribute("Name", mChannelManager.DeviceName);
            _root.SetAttribute("IndividualAddress", mChannelManager.BaseDevice.IndividualAddressString);
            _root.SetAttribute("Project", projectName);
            _root.SetAttribute("type", XML_ATTR_TYPTOKEN);
            _root.SetAttribute("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            _root.SetAttribute(XML_ATTR_NUMMDS, mChannelManager.NumOfMotionDetectors.ToString());

            _xmlDoc.AppendChild(_root);

            XmlElement _node = _xmlDoc.CreateElement(XML_NODE_INPUTS);
            _root.AppendChild(_node);
            foreach (DevInput _inp in this.mDevInputs) {
                if (_inp != null && _inp.LongAddress < DevInput.LONGADR_UNASSIGNED) {
                    XmlNode _iNode = _inp.ToXml(this, _xmlDoc);
                    if (_iNode != null) {
                        _node.AppendChild(_iNode);
                    }
                }
            }

            _node = _xmlDoc.CreateElement(XML_NODE_MDS);
            _root.AppendChild(_node);
            foreach (MdInput _md in this.MDs) {
                if (_md.Index < MdInput.MAX_MD_COUNT) {
                    XmlNode _mNode = _md.ToXml(this, _xmlDoc, true);
                    if (_mNode != null) {
                        _node.AppendChild(_mNode);
                    }
                }
            }

            Trace.Leave("SerializeDiag");
            return _xmlDoc;
        }

        /// <summary>
        /// Delegates to the channel manager with this wrapper's index and false. It does nothing
        /// before initialization, so disposing an uninitialized wrapper persists nothing.
        /// </summary>
        public void PersistData() {
            if (IsInitialized) {
                this.mChannelManager.PersistData(this.ObjIndex, false);
            }
        }

        /// <summary>
        /// Writes the stored configuration back to the device, proceeding when CanRestore is true
        /// or the user confirms. It aborts if a linked ECG has a pending assign or unassign. Order:
        /// PrepareRestore, static and property tables, commissioning, input tables, input
        /// commissioning, scenes, effects, templates, reset. Each stage uses a fresh connection,
        /// followed by a pause.
        /// </summary>
        public void Restore(IProgressIndicator theProgressIndicator) {
            if (this.CanRestore || theProgressIndicator.ShowMessageBox(Localization.XmlLangDictionary.Get("MSGBOX_RESTORE_WARN", "Configuration data could be corrupted. Continue anyway?"), Localization.XmlLangDictionary.Get("DIALOG_CAPTION_WARN", "Warning"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) {
                IsBusy = true;
                try {
                    foreach (ECG _ecg in mECGItems) {
                        if (_ecg.IsAssigned) {
                            // Only linked ECGs are checked; returning here still runs the finally
                            // block.
                            if (_ecg.StateFlag == ControllerItem.CommissioningFlag.PlanAssign || _ecg.StateFlag == ControllerItem.CommissioningFlag.PlanUnassign) {
                                theProgressIndicator.ShowMessageBox(XmlLangDictionary.Get("MSGBOX_RESTORE_ABORT", "The configuration contains assignments that have not yet been programmed. Aborting restore..."), XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                                return;
                            }
                        }
                    }

                    // Called without a connection, so SendCommand opens and closes its own for
                    // this command.
                    SendCommand(new CommandProp {
                        Cmd = DeviceCommand.PrepareRestore,
                        Param1 = 0,
                        Param2 = 0
                    });

                    // do the delay
                    System.Threading.Thread.Sleep(100);   

                    using (var _connection = mChannelManager.GetConnection(this.ObjIndex, false)) {
                        WriteEcgStaticData(_connection, theProgressIndicator);
                        WriteEcgPropTable(_connection, theProgressIndicator);
                    }

                    // do the delay
                    System.Threading.Thread.Sleep(1000);

                    using (var _connection = mChannelManager.GetConnection(this.ObjIndex, false)) {
                        // isRestoring makes type problems a warning only, so commissioning goes
                        // on.
                        Commissioning(_connection, theProgressIndicator, true);
                    }

                    // do the delay
                    System.Threading.Thread.Sleep(1000);

                    using (var _connection = mChannelManager.GetConnection(this.ObjIndex, false)) {
                        WriteInputPropTable(_connection, theProgressIndicator);
                        WriteInstancePropTable(_connection, theProgressIndicator);
                        WriteGTINPropTable(_connection, theProgressIndicator);
                        WriteConstLightTable(_connection, theProgressIndicator);
                    }

                    // do the delay
                    System.Threading.Thread.Sleep(1000);

                    using (var _connection = mChannelManager.GetConnection(this.ObjIndex, false)) {
                        InputCommissioning(_connection, theProgressIndicator);
                    }

                    // do the delay
                    System.Threading.Thread.Sleep(1000);

                    using (var _connection = mChannelManager.GetConnection(this.ObjIndex, false)) {
                        // The dirty flag is cleared after the write step whatever it returned;
                        // waitOnConfirmation false leaves IsBusy clear afterwards.
                        WriteScenes(_connection, theProgressIndicator, false);
                        this.HasDirtyScene = false;
                    }

                    // do the delay
                    System.Threading.Thread.Sleep(1000);

                    using (var _connection = mChannelManager.GetConnection(this.ObjIndex, false)) {
                        WriteEffects(_connection, theProgressIndicator, false);
                        this.HasDirtyEffect = false;
                    }

                    // do the delay
                    System.Threading.Thread.Sleep(1000);

                    using (var _connection = mChannelManager.GetConnection(this.ObjIndex, false)) {
                        WriteTemplates(_connection, theProgressIndicator, false, false);
                        this.HasDirtyTemplate = false;
                    }

                    // do the delay
                    System.Threading.Thread.Sleep(2000);

                    theProgressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_DEVRESET", "Reset device..."));
                    // ResetDevice also goes through its own connection, followed by a five-second
                    // wait before the busy flag is cleared.
                    SendCommand(new CommandProp {
                        Cmd = DeviceCommand.ResetDevice,
                        Param1 = 0,
                        Param2 = 0
                    });

                    // just in case, wait until the device restarts
                    System.Threading.Thread.Sleep(5000);

                }
                catch (Exception _ex) {
                    theProgressIndicator.ShowMessageBox(_ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
                finally {
                    IsBusy = false;
                    Trace.Leave("Commissioning");
                }
            }
        }
        #region Events
        /// <summary>
        /// Reacts only to IsDirty changes, and only when a scene turns dirty while the wrapper flag
        /// is still clear. The setter then ignores the change until initialized; clearing goes the
        /// other way, from the setter to the scenes.
        /// </summary>
        private void Scene_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(Dalie64.DcaApp.Scenes.Scene.IsDirty)) {
                Dalie64.DcaApp.Scenes.Scene _scene = sender as Dalie64.DcaApp.Scenes.Scene;
                if (_scene != null) {
                    if (_scene.IsDirty && !mHasDirtyScene) {
                        HasDirtyScene = true;
                    }
                }
            }

        }

        /// <summary>
        /// Same rule as the scene handler, applied to effects and HasDirtyEffect.
        /// </summary>
        private void Effect_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(Dalie64.DcaApp.Effects.Effect.IsDirty)) {
                Dalie64.DcaApp.Effects.Effect _efx = sender as Dalie64.DcaApp.Effects.Effect;
                if (_efx != null) {
                    if (_efx.IsDirty && !mHasDirtyEffect) {
                        HasDirtyEffect = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as the scene handler, applied to templates and HasDirtyTemplate.
        /// </summary>
        private void Tpl_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(Dalie64.DcaApp.Templates.Tpl.IsDirty)) {
                Dalie64.DcaApp.Templates.Tpl _tpl = sender as Dalie64.DcaApp.Templates.Tpl;
                if (_tpl != null) {
                    if (_tpl.IsDirty && !mHasDirtyTemplate) {
                        HasDirtyTemplate = true;
                    }
                }
            }
        }
        #endregion
    }
}
