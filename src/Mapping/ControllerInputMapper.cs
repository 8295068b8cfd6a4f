/*
 * Turns a physical controller, and optionally hooked keyboard and mouse input, into keyboard keys,
 * mouse buttons, mouse motion and wheel notches, and a virtual pad state. A high-resolution loop
 * calls Poll every millisecond. Each tick runs under one lock: it drains events the hook thread
 * queued, updates shift layers and detects button edges against the previous snapshot. It then
 * runs combos, key sequences, gestures, triggers, turbo and macro timers, radial menus, and stick,
 * gyro and mouse-stick motion, and last submits the virtual pad. Outputs are reference counted, so
 * several sources can hold the same key, and a physical press or release happens only on the first
 * or last holder. Each setter normalizes its input, returns early when nothing changed, otherwise
 * releases every output and clears the last snapshot so held buttons read as fresh presses, then
 * raises MappingsChanged after leaving the lock.
 */
using System.Diagnostics;
using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Keyboard;
using ControllerMapper.Core.Timing;
using ControllerMapper.Mouse;
using ControllerMapper.Services.Logging;
using ControllerMapper.VirtualController;
using MouseButton = ControllerMapper.Mouse.MouseButton;

namespace ControllerMapper.Mapping
{
    /// <summary>
    /// Touched from the polling thread, the low-level hook thread (OnDesktopInput), the virtual
    /// controller's rumble callback and callers of the public members; all but a few volatile
    /// fields the hook reads are guarded by _syncRoot.
    /// </summary>
    public sealed class ControllerInputMapper : IInputMapper, IDisposable
    {
        /// <summary>
        /// Period of the polling loop, also used as the elapsed time of the first right-stick tick
        /// after a reset.
        /// </summary>
        private static readonly TimeSpan PollPeriod = TimeSpan.FromMilliseconds(1);
        /// <summary>
        /// Identity objects used as binding sources for the triggers, so turbo, toggle and macro
        /// state keyed by source never collides with a button or desktop input.
        /// </summary>
        private static readonly object LeftTriggerSource = new();
        private static readonly object RightTriggerSource = new();
        /// <summary>
        /// Right-stick smoothing is defined per 8 ms: the per-tick rate is 1 -
        /// Smoothing^(elapsed/0.008). With Smoothing 0.5 an 8 ms gap moves halfway to the target
        /// and a 1 ms gap moves about 8 percent, so the feel does not depend on tick length.
        /// </summary>
        private const double SmoothingReferenceSeconds = 0.008;

        private readonly IControllerProvider _controllerProvider;
        private readonly IKeyboardOutput _keyboard;
        private readonly IMouseOutput _mouse;
        private readonly IAppLogger _logger;
        private readonly IVirtualController? _virtualController;
        private readonly IControllerRumbleProvider? _rumbleProvider;
        private readonly HighResolutionPollingLoop _pollingLoop;
        private readonly IDesktopInputHook? _desktopHook;
        private readonly IRawMouseInput? _rawMouse;
        /// <summary>
        /// Guards every mutable field below except the volatile ones and the two hook-thread sets,
        /// which OnDesktopInput reads without taking a lock.
        /// </summary>
        private readonly object _syncRoot = new();

        /// <summary>
        /// Base layer: every catalog button gets a Disabled entry in the constructor, so indexing
        /// by a catalog button never misses.
        /// </summary>
        private readonly Dictionary<ControllerButtons, MappingOutput> _mappings = new();
        /// <summary>
        /// Reference count per output currently held down. PressOutputLocked sends the real press
        /// only on 0 to 1 and ReleaseOutputLocked the real release only on 1 to 0.
        /// </summary>
        private readonly Dictionary<MappingOutput, int> _activeOutputs = new();
        private readonly List<ComboMapping> _comboMappings = new();
        private readonly List<KeySequenceMapping> _keySequenceMappings = new();
        private readonly List<ButtonGestureMapping> _buttonGestureMappings = new();
        /// <summary>
        /// One interpreter per gesture id, rebuilt in SetAdvancedMappings and reset by
        /// ReleaseAllLocked.
        /// </summary>
        private readonly Dictionary<Guid, ButtonGestureInterpreter> _buttonGestureInterpreters = new();
        /// <summary>
        /// Ids of combos whose two parts were both held at the last check, used for edge detection
        /// in UpdateCombosLocked.
        /// </summary>
        private readonly HashSet<Guid> _activeComboIds = new();
        /// <summary>
        /// Outputs pressed by key sequences and gesture pulses, each released once its timestamp is
        /// reached, whatever the button does meanwhile.
        /// </summary>
        private readonly List<PendingSequenceRelease> _pendingSequenceReleases = new();
        private StickKeyboardMapping _leftStickKeyboardMapping = StickKeyboardMapping.Default;
        private StickMouseMapping _rightStickMouseMapping = StickMouseMapping.Default;
        private StickKeyboardMapping _rightStickKeyboardMapping = StickKeyboardMapping.RightStickDefault;
        private TriggerMapping _leftTriggerMapping = TriggerMapping.Default;
        private TriggerMapping _rightTriggerMapping = TriggerMapping.Default;
        /// <summary>
        /// Buttons owned by combos, key sequences and gestures; Poll keeps them out of the plain
        /// press path and SubmitVirtualPadLocked never passes them through.
        /// </summary>
        private ControllerButtons _comboInputs;
        private ControllerButtons _keySequenceInputs;
        private ControllerButtons _buttonGestureInputs;
        private bool _isLeftTriggerActive;
        private bool _isRightTriggerActive;
        private StickDirections _activeLeftStickDirections;
        private StickDirections _activeRightStickDirections;
        /// <summary>
        /// Snapshot of the previous poll. Setters reset it to Empty so buttons still held are seen
        /// as new presses on the next tick.
        /// </summary>
        private ControllerSnapshot _lastSnapshot = ControllerSnapshot.Empty;
        private double _smoothedRightStickX;
        private double _smoothedRightStickY;
        /// <summary>
        /// Fractional pixels carried between ticks so slow stick motion still adds up to whole
        /// mouse units.
        /// </summary>
        private double _rightStickMouseRemainderX;
        private double _rightStickMouseRemainderY;
        /// <summary>
        /// Stopwatch timestamp of the last right-stick tick; 0 marks the first tick after a reset.
        /// </summary>
        private long _lastRightStickMouseTimestamp;
        /// <summary>
        /// One wheel notch in the units passed to IMouseOutput.Wheel, positive for up and negated
        /// for down.
        /// </summary>
        private const int WheelNotch = 120;
        /// <summary>
        /// Gyro rates from the snapshot are multiplied by this before the deadzone and sensitivity,
        /// which are in degrees per second.
        /// </summary>
        private const double DegreesPerRadian = 180.0 / Math.PI;
        private GyroMapping _gyroMapping = GyroMapping.Default;
        /// <summary>
        /// Fractional mouse units from the gyro carried between ticks; cleared whenever gyro aiming
        /// is inactive.
        /// </summary>
        private double _gyroRemainderX;
        private double _gyroRemainderY;
        private long _lastGyroTimestamp;
        private readonly List<Macro> _macros = new();
        /// <summary>
        /// Turbo cycles keyed by binding source; each entry alternates its output down and up in
        /// UpdateBindingsLocked until the source ends.
        /// </summary>
        private readonly Dictionary<object, TurboState> _turbo = new();
        /// <summary>
        /// Toggle-mode outputs currently latched down, keyed by the source that toggled them on.
        /// </summary>
        private readonly Dictionary<object, MappingOutput> _toggledOutputs = new();
        private readonly List<MacroRun> _macroRuns = new();
        private readonly List<ShiftLayer> _shiftLayers = new();
        /// <summary>
        /// Ids of hold-mode layers whose shift button is down, in press order; the last entry is
        /// the active layer.
        /// </summary>
        private readonly List<Guid> _heldLayerIds = new();
        /// <summary>
        /// Union of all shift buttons; with Pro unlocked they are kept out of the plain press path.
        /// </summary>
        private ControllerButtons _shiftInputs;
        private Guid? _toggledLayerId;
        private Guid? _activeLayerId;
        /// <summary>
        /// Output each button started on its press, so the release ends that same output even if
        /// the active layer changed during the hold.
        /// </summary>
        private readonly Dictionary<ControllerButtons, MappingOutput> _heldButtonOutputs = new();
        /// <summary>
        /// Sources holding a shortcut output. A reset moves them to the latched set, so the re-press
        /// of a source still held does not fire its shortcut again: a pad source's on the next poll,
        /// a key's on its auto-repeat, and the rest of a gesture's press reads as released.
        /// </summary>
        private readonly HashSet<object> _heldShortcutSources = new();
        /// <summary>
        /// Filled only by ReleaseAllLocked, emptied by StartBindingLocked when a latch is consumed,
        /// by key-up and wheel events, and by the pruning step at the end of Poll.
        /// </summary>
        private readonly HashSet<object> _latchedShortcutSources = new();
        private VirtualControllerType _virtualControllerType;
        /// <summary>
        /// Pad buttons and axis directions held by bindings with controller outputs, merged into
        /// the state sent to the virtual pad.
        /// </summary>
        private ControllerButtons _padOutputButtons;
        private PadAxis _padOutputAxes;
        /// <summary>
        /// True when the last rumble forwarded to the physical controller was non-zero, so
        /// StopRumbleLocked sends a zero command only when needed.
        /// </summary>
        private bool _isRumbling;
        private Guid? _controllerId;
        /// <summary>
        /// Set on the first poll where the selected controller cannot be read, so outputs are
        /// released once per loss rather than every tick.
        /// </summary>
        private bool _controllerLost;
        private bool _isEnabled;
        private bool _disposed;
        /// <summary>
        /// Reentrancy gate for Poll: 1 while a tick runs, swapped atomically so an overlapping tick
        /// exits instead of running twice.
        /// </summary>
        private int _isPolling;
        private readonly List<KeyboardMouseMapping> _keyboardMouseMappings = new();
        /// <summary>
        /// Mapping per canonical desktop input, read by the poll thread when queued desktop events
        /// are processed.
        /// </summary>
        private readonly Dictionary<DesktopInput, KeyboardMouseMapping> _keyboardMouseByInput = new();
        /// <summary>
        /// Replaced as a whole, never edited in place, so the hook thread reads it without locking;
        /// the value is each input's KeepOriginal flag.
        /// </summary>
        private volatile Dictionary<DesktopInput, bool> _desktopLookup = new();
        /// <summary>
        /// Hand-off from the hook thread to the poll thread. Swallowed marks an event consumed as
        /// part of a combo, which still updates combo state but not the input's own binding.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<(DesktopInput Input, bool IsDown, bool Swallowed)> _desktopEvents = new();
        /// <summary>
        /// Desktop inputs whose binding is currently started; a key-down already in the set is an
        /// auto-repeat and starts nothing.
        /// </summary>
        private readonly HashSet<DesktopInput> _heldDesktopInputs = new();
        /// <summary>
        /// Wheel inputs with a synthetic release pending, mapped to the timestamp at which their
        /// binding ends.
        /// </summary>
        private readonly Dictionary<DesktopInput, long> _pendingWheelReleases = new();
        /// <summary>
        /// Combo partners per desktop input, replaced as a whole for the hook thread, which uses it
        /// to decide whether a key completes a combo.
        /// </summary>
        private volatile Dictionary<DesktopInput, ComboPartners> _comboPartners = new();
        /// <summary>
        /// Hook-thread sets: keys the hook saw go down that are combo parts, and those being
        /// swallowed until their key-up. Only OnDesktopInput changes them.
        /// </summary>
        private readonly HashSet<DesktopInput> _hookHeldComboKeys = new();
        private readonly HashSet<DesktopInput> _hookComboSwallowed = new();
        /// <summary>
        /// Poll-thread view of held combo keys, built from queued events; UpdateCombosLocked reads
        /// this set, not the hook's.
        /// </summary>
        private readonly HashSet<DesktopInput> _heldComboKeys = new();
        /// <summary>
        /// Read first by OnDesktopInput; while false every event passes through untouched.
        /// </summary>
        private volatile bool _desktopActive;
        /// <summary>
        /// Buttons of the current poll as an int, written once per tick so the hook thread can
        /// check controller partners of a combo.
        /// </summary>
        private int _publishedButtons;
        /// <summary>
        /// Asks the hook thread to clear its own combo sets on its next event, since the poll
        /// thread does not touch them.
        /// </summary>
        private volatile bool _resetHookState;
        private MouseStickMapping _mouseStickMapping = MouseStickMapping.Default;
        private bool _proUnlocked = true;
        /// <summary>
        /// Mouse-stick state: smoothed mouse velocity in counts per second and the resulting stick
        /// position in -1 to 1.
        /// </summary>
        private double _mouseVelocityX;
        private double _mouseVelocityY;
        private long _lastMouseStickTimestamp;
        private float _mouseStickX;
        private float _mouseStickY;
        private CrosshairSettings _crosshair = CrosshairSettings.Default;
        private readonly List<RadialMenu> _radialMenus = new();
        /// <summary>
        /// Radial slice outputs fired on close, with the timestamp at which their binding is ended.
        /// </summary>
        private readonly List<(object Source, MappingOutput Output, long DueTimestamp)> _pendingSliceReleases = new();
        private RadialOpen? _radial;
        /// <summary>
        /// Stick deflection a stick selector needs before it picks a slice.
        /// </summary>
        private const double RadialStickThreshold = 0.5;
        /// <summary>
        /// Radius in raw mouse counts of the virtual pointer a mouse selector moves; selection
        /// needs half of it.
        /// </summary>
        private const double RadialMouseRadius = 200;

        public ControllerInputMapper(
            IControllerProvider controllerProvider,
            IKeyboardOutput keyboard,
            IMouseOutput mouse,
            IAppLogger logger,
            IVirtualController? virtualController = null,
            IDesktopInputHook? desktopHook = null,
            IRawMouseInput? rawMouse = null)
        {
            _controllerProvider = controllerProvider;
            _keyboard = keyboard;
            _mouse = mouse;
            _logger = logger;
            _virtualController = virtualController;
            // The type test gives null when the provider cannot rumble; OnVirtualRumble and
            // StopRumbleLocked check for that.
            _rumbleProvider = controllerProvider as IControllerRumbleProvider;
            _desktopHook = desktopHook;
            _rawMouse = rawMouse;
            if (_desktopHook != null)
            {
                // The hook calls OnDesktopInput on its own thread; Dispose detaches it.
                _desktopHook.Handler = OnDesktopInput;
            }
            if (_virtualController != null)
            {
                _virtualController.RumbleReceived += OnVirtualRumble;
            }

            // Seeds every catalog button with Disabled so GetMappings, EffectiveOutputLocked and
            // SetMapping's comparison can index _mappings directly.
            foreach (var button in ControllerInputCatalog.Buttons)
            {
                _mappings.Add(button, MappingOutput.Disabled);
            }

            _pollingLoop = new HighResolutionPollingLoop(Poll, PollPeriod, "Controller mapper poll");
        }

        public VirtualControllerType GetVirtualControllerType()
        {
            lock (_syncRoot)
            {
                return _virtualControllerType;
            }
        }

        /// <summary>
        /// An undefined enum value is treated as Off. Outputs sent under the old type are released
        /// before the switch, and the connection is then reconfigured for the new type.
        /// </summary>
        public void SetVirtualControllerType(VirtualControllerType type)
        {
            if (!Enum.IsDefined(typeof(VirtualControllerType), type))
            {
                type = VirtualControllerType.Off;
            }

            lock (_syncRoot)
            {
                if (_virtualControllerType == type)
                {
                    return;
                }

                // Runs while the old type is still set, so ReleaseAllLocked sends a neutral state
                // to the pad that is about to change.
                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _virtualControllerType = type;
                UpdateVirtualConnectionLocked();
            }

            // Raised after the lock is released, so handlers do not run while holding it.
            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? MappingsChanged;

        public event EventHandler? EnabledChanged;

        public event EventHandler? ActiveLayerChanged;

        public event EventHandler<MapperShortcut>? ShortcutTriggered;

        public Guid? ActiveLayerId
        {
            get
            {
                lock (_syncRoot)
                {
                    return _activeLayerId;
                }
            }
        }

        public GyroMapping GetGyroMapping()
        {
            lock (_syncRoot)
            {
                return _gyroMapping;
            }
        }

        public void SetGyroMapping(GyroMapping mapping)
        {
            // Normalized before the comparison, so settings that normalize to the same value skip
            // the release and the event.
            mapping = mapping.Normalized();
            lock (_syncRoot)
            {
                if (_gyroMapping == mapping)
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _gyroMapping = mapping;
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public IReadOnlyList<Macro> GetMacros()
        {
            lock (_syncRoot)
            {
                // Returns a copy so callers can enumerate it outside the lock.
                return _macros.ToArray();
            }
        }

        public void SetMacros(IEnumerable<Macro> macros)
        {
            var normalized = NormalizeMacros(macros ?? Array.Empty<Macro>());
            lock (_syncRoot)
            {
                // The count check comes first because Zip stops at the shorter sequence and would
                // otherwise accept a list that only adds or drops entries at the end.
                if (_macros.Count == normalized.Length
                    && _macros.Zip(normalized).All(pair => pair.First.SameAs(pair.Second)))
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _macros.Clear();
                _macros.AddRange(normalized);
                // NormalizeMacros makes every id unique, so ToDictionary cannot meet a duplicate
                // key here.
                var names = normalized.ToDictionary(macro => macro.Id, macro => macro.Name);
                // Replaces a resolver on the MappingOutput type itself with a closure over this
                // dictionary, so macro names come from the current list.
                MappingOutput.MacroNameResolver = id => names.TryGetValue(id, out var name) ? name : null;
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public IReadOnlyList<ShiftLayer> GetShiftLayers()
        {
            lock (_syncRoot)
            {
                return _shiftLayers.ToArray();
            }
        }

        public void SetShiftLayers(IEnumerable<ShiftLayer> layers)
        {
            var normalized = NormalizeShiftLayers(layers ?? Array.Empty<ShiftLayer>());
            lock (_syncRoot)
            {
                if (_shiftLayers.Count == normalized.Length
                    && _shiftLayers.Zip(normalized).All(pair => pair.First.SameAs(pair.Second)))
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _shiftLayers.Clear();
                _shiftLayers.AddRange(normalized);
                // Union of all shift buttons, later kept out of the plain press path while Pro is
                // unlocked.
                _shiftInputs = normalized.Aggregate(ControllerButtons.None,
                    (current, layer) => current | layer.ShiftButton);
                // A toggled layer that no longer exists is dropped so the active layer cannot
                // point at a removed id.
                if (_toggledLayerId is { } toggled
                    && normalized.All(layer => layer.Id != toggled))
                {
                    _toggledLayerId = null;
                }

                // ReleaseAllLocked already cleared the held layers, so this leaves the toggled
                // layer, if any, as the active one.
                UpdateActiveLayerLocked();
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? RadialMenuChanged;

        public IReadOnlyList<RadialMenu> GetRadialMenus()
        {
            lock (_syncRoot)
            {
                return _radialMenus.ToArray();
            }
        }

        public void SetRadialMenus(IEnumerable<RadialMenu> menus)
        {
            var normalized = NormalizeRadialMenus(menus ?? Array.Empty<RadialMenu>());
            lock (_syncRoot)
            {
                if (_radialMenus.Count == normalized.Length
                    && _radialMenus.Zip(normalized).All(pair => pair.First.SameAs(pair.Second)))
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _radialMenus.Clear();
                _radialMenus.AddRange(normalized);
                var names = normalized.ToDictionary(menu => menu.Id, menu => menu.Name);
                MappingOutput.RadialNameResolver = id => names.TryGetValue(id, out var name) ? name : null;
                // Mouse-selector menus need the mouse hook and raw input, so the hook is
                // reconfigured whenever the menu list changes.
                UpdateDesktopHookLocked();
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public RadialMenuState? GetRadialMenuState()
        {
            lock (_syncRoot)
            {
                return _radial is { } open ? new RadialMenuState(open.Menu, open.Selected) : null;
            }
        }

        /// <summary>
        /// Opens the menu only when none is open and the id is known. The source is stored so only
        /// the binding that opened it can close it.
        /// </summary>
        private void OpenRadialLocked(object source, Guid menuId)
        {
            if (_radial is not null)
            {
                return;
            }

            var menu = _radialMenus.FirstOrDefault(menu => menu.Id == menuId);
            if (menu is null)
            {
                return;
            }

            _radial = new RadialOpen(source, menu);
            // Discard motion from before the menu opened so the first tick starts at zero.
            _rawMouse?.TakeDelta();
            // Reconfigures the hook so a mouse-selector menu pins the cursor while open.
            UpdateDesktopHookLocked();
            RaiseRadialChanged();
        }

        /// <summary>
        /// Ignores a close from any source other than the opener. With fire set, the selected
        /// slice's output is started and its release scheduled.
        /// </summary>
        private void CloseRadialLocked(object source, bool fire)
        {
            var open = _radial;
            if (open is null || !Equals(open.Source, source))
            {
                return;
            }

            _radial = null;
            // Selected is -1 until a slice has been picked, so closing without one fires nothing.
            if (fire && open.Selected >= 0 && open.Selected < open.Menu.Slices.Length)
            {
                var output = open.Menu.Slices[open.Selected].Output;
                if (output.Kind != MappingOutputKind.Disabled)
                {
                    // Deferred release: game UI acts on press-release cycles, not bare presses.
                    var sliceSource = new RadialSliceSource(open.Menu.Id, open.Selected);
                    StartBindingLocked(sliceSource, output);
                    // Ends the binding 30 ms later: with a Stopwatch frequency of 10,000,000 that
                    // is 300,000 ticks, checked by ReleaseDueSlicesLocked each poll.
                    _pendingSliceReleases.Add((sliceSource, output,
                        Stopwatch.GetTimestamp() + Stopwatch.Frequency * 30 / 1000));
                }
            }

            UpdateDesktopHookLocked();
            RaiseRadialChanged();
        }

        /// <summary>Returns true while a mouse radial owns the cursor deltas.</summary>
        private bool UpdateRadialLocked(ControllerSnapshot snapshot, int mouseDeltaX, int mouseDeltaY)
        {
            var open = _radial;
            if (open is null)
            {
                return false;
            }

            var count = open.Menu.Slices.Length;
            int slice;
            switch (open.Menu.Selector)
            {
                case RadialSelector.LeftStick:
                    slice = RadialMenu.SliceAt(snapshot.LeftStickX, snapshot.LeftStickY, count, RadialStickThreshold);
                    break;
                case RadialSelector.Mouse:
                    // The virtual pointer accumulates raw deltas, with y flipped so up is positive
                    // like the sticks.
                    open.MouseX += mouseDeltaX;
                    open.MouseY -= mouseDeltaY; // raw deltas are y-down; the wheel is y-up
                    var length = Math.Sqrt(open.MouseX * open.MouseX + open.MouseY * open.MouseY);
                    // Clamps the pointer to the radius so turning back responds at once. For (300,
                    // 400) the length is 500, the scale 0.4, and the pointer becomes (120, 160).
                    if (length > RadialMouseRadius)
                    {
                        open.MouseX *= RadialMouseRadius / length;
                        open.MouseY *= RadialMouseRadius / length;
                    }

                    slice = RadialMenu.SliceAt(open.MouseX, open.MouseY, count, RadialMouseRadius / 2);
                    break;
                default:
                    slice = RadialMenu.SliceAt(snapshot.RightStickX, snapshot.RightStickY, count, RadialStickThreshold);
                    break;
            }

            // A negative slice keeps the previous selection, so letting go of the selector keeps
            // the last slice picked.
            if (slice >= 0 && slice != open.Selected)
            {
                open.Selected = slice;
                RaiseRadialChanged();
            }

            // Poll zeroes its raw deltas when this is true, so the mouse stick does not also move
            // with the menu pointer.
            return open.Menu.Selector == RadialSelector.Mouse;
        }

        /// <summary>Sticks driving an open radial stay out of the regular stick mappings.</summary>
        private ControllerSnapshot WithoutRadialStick(ControllerSnapshot snapshot)
        {
            // A mouse selector leaves the snapshot unchanged.
            return _radial?.Menu.Selector switch
            {
                RadialSelector.RightStick => snapshot with { RightStickX = 0, RightStickY = 0 },
                RadialSelector.LeftStick => snapshot with { LeftStickX = 0, LeftStickY = 0 },
                _ => snapshot
            };
        }

        private void ReleaseDueSlicesLocked(long now)
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (var i = _pendingSliceReleases.Count - 1; i >= 0; i--)
            {
                var (source, output, due) = _pendingSliceReleases[i];
                if (due <= now)
                {
                    _pendingSliceReleases.RemoveAt(i);
                    EndBindingLocked(source, output);
                }
            }
        }

        private void RaiseRadialChanged()
        {
            // Queued to the thread pool so handlers never run under _syncRoot on the poll thread.
            ThreadPool.QueueUserWorkItem(_ => RadialMenuChanged?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Keeps at most MaxMenus menus with at least MinSlices usable slices, gives each a unique
        /// id, default name and label, and disables slice outputs a menu cannot run.
        /// </summary>
        private static RadialMenu[] NormalizeRadialMenus(IEnumerable<RadialMenu> menus)
        {
            var normalized = new List<RadialMenu>();
            var ids = new HashSet<Guid>();
            foreach (var menu in menus)
            {
                if (menu is null || normalized.Count >= RadialMenu.MaxMenus)
                {
                    continue;
                }

                // Take runs before Select, so the index used for default labels counts only
                // retained, non-null slices.
                var slices = (menu.Slices ?? Array.Empty<RadialSlice>())
                    .Where(slice => slice is not null)
                    .Take(RadialMenu.MaxSlices)
                    .Select((slice, index) =>
                    {
                        var output = slice.Output;
                        // Inherit and nested radial outputs, like undefined or invalid ones,
                        // become Disabled; such a slice stays selectable but fires nothing.
                        if (output.Kind is MappingOutputKind.Inherit or MappingOutputKind.RadialMenu
                            || !Enum.IsDefined(output.Kind)
                            || !Enum.IsDefined(output.Key)
                            || !output.IsValid)
                        {
                            output = MappingOutput.Disabled;
                        }

                        // An empty label becomes the one-based position, so the third slice shows
                        // 3; labels are cut to 24 characters.
                        var label = string.IsNullOrWhiteSpace(slice.Label) ? $"{index + 1}" : slice.Label.Trim();
                        return slice with { Label = label.Length > 24 ? label[..24] : label, Output = output };
                    })
                    .ToArray();
                if (slices.Length < RadialMenu.MinSlices)
                {
                    continue;
                }

                // An empty or repeated id is replaced with a new one, which is then recorded so
                // later menus cannot reuse it.
                var id = menu.Id == Guid.Empty || !ids.Add(menu.Id) ? Guid.NewGuid() : menu.Id;
                ids.Add(id);
                // The default name counts menus already kept, so the second kept menu is named
                // Menu 2; names are cut to 40 characters.
                var name = string.IsNullOrWhiteSpace(menu.Name) ? $"Menu {normalized.Count + 1}" : menu.Name.Trim();
                normalized.Add(new RadialMenu(id, name.Length > 40 ? name[..40] : name,
                    Enum.IsDefined(menu.Selector) ? menu.Selector : RadialSelector.RightStick, slices));
            }

            return normalized.ToArray();
        }

        public CrosshairSettings GetCrosshair()
        {
            lock (_syncRoot)
            {
                return _crosshair;
            }
        }

        /// <summary>
        /// Crosshair settings feed no output path in this class, so a change neither releases
        /// outputs nor resets the snapshot.
        /// </summary>
        public void SetCrosshair(CrosshairSettings settings)
        {
            settings = settings.Normalized();
            lock (_syncRoot)
            {
                if (_crosshair == settings)
                {
                    return;
                }

                _crosshair = settings;
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public MouseStickMapping GetMouseStickMapping()
        {
            lock (_syncRoot)
            {
                return _mouseStickMapping;
            }
        }

        /// <summary>
        /// Only the mouse-stick state is reset, not every output. The hook and raw input follow the
        /// new settings, and the virtual pad may connect or disconnect because the mouse stick can
        /// be its only source.
        /// </summary>
        public void SetMouseStickMapping(MouseStickMapping mapping)
        {
            mapping = mapping.Normalized();
            lock (_syncRoot)
            {
                if (_mouseStickMapping == mapping)
                {
                    return;
                }

                _mouseStickMapping = mapping;
                ResetMouseStickLocked();
                UpdateDesktopHookLocked();
                UpdateVirtualConnectionLocked();
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public (float X, float Y) GetMouseStickPosition()
        {
            lock (_syncRoot)
            {
                return (_mouseStickX, _mouseStickY);
            }
        }

        public IReadOnlyList<KeyboardMouseMapping> GetKeyboardMouseMappings()
        {
            lock (_syncRoot)
            {
                return _keyboardMouseMappings.ToArray();
            }
        }

        public void SetKeyboardMouseMappings(IEnumerable<KeyboardMouseMapping> mappings)
        {
            // Normalization makes inputs canonical and unique, so the indexer below never
            // overwrites one mapping with another.
            var normalized = NormalizeKeyboardMouseMappings(mappings ?? Array.Empty<KeyboardMouseMapping>());
            lock (_syncRoot)
            {
                if (_keyboardMouseMappings.SequenceEqual(normalized))
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _keyboardMouseMappings.Clear();
                _keyboardMouseMappings.AddRange(normalized);
                _keyboardMouseByInput.Clear();
                foreach (var mapping in normalized)
                {
                    _keyboardMouseByInput[mapping.Input] = mapping;
                }

                // Lock-free snapshot the hook reads; never shared with rebinding code.
                _desktopLookup = normalized.ToDictionary(mapping => mapping.Input, mapping => mapping.KeepOriginal);
                // The hook must watch the new inputs, and pad outputs among them can bring the
                // virtual pad online.
                UpdateDesktopHookLocked();
                UpdateVirtualConnectionLocked();
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsEnabled
        {
            get
            {
                lock (_syncRoot)
                {
                    return _isEnabled;
                }
            }
        }

        public IReadOnlyList<ControllerMapping> GetMappings()
        {
            lock (_syncRoot)
            {
                // Lists mappings in catalog order, one per mappable button.
                return ControllerInputCatalog.Buttons
                    .Select(button => new ControllerMapping(button, _mappings[button]))
                    .ToArray();
            }
        }

        public StickKeyboardMapping GetLeftStickKeyboardMapping()
        {
            lock (_syncRoot)
            {
                return _leftStickKeyboardMapping;
            }
        }

        public StickMouseMapping GetRightStickMouseMapping()
        {
            lock (_syncRoot)
            {
                return _rightStickMouseMapping;
            }
        }

        public StickKeyboardMapping GetRightStickKeyboardMapping()
        {
            lock (_syncRoot)
            {
                return _rightStickKeyboardMapping;
            }
        }

        public IReadOnlyList<ComboMapping> GetComboMappings()
        {
            lock (_syncRoot)
            {
                return _comboMappings.ToArray();
            }
        }

        public IReadOnlyList<KeySequenceMapping> GetKeySequenceMappings()
        {
            lock (_syncRoot)
            {
                return _keySequenceMappings.ToArray();
            }
        }

        public IReadOnlyList<ButtonGestureMapping> GetButtonGestureMappings()
        {
            lock (_syncRoot)
            {
                return _buttonGestureMappings.ToArray();
            }
        }

        public TriggerMapping GetLeftTriggerMapping()
        {
            lock (_syncRoot)
            {
                return _leftTriggerMapping;
            }
        }

        public TriggerMapping GetRightTriggerMapping()
        {
            lock (_syncRoot)
            {
                return _rightTriggerMapping;
            }
        }

        /// <summary>
        /// A different controller starts clean: outputs released, loss flag cleared, and the
        /// virtual pad reconfigured because a selected controller is one reason it connects.
        /// </summary>
        public void SetController(Guid? controllerId)
        {
            lock (_syncRoot)
            {
                if (_controllerId == controllerId)
                {
                    return;
                }

                ReleaseAllLocked();
                _controllerId = controllerId;
                _controllerLost = false;
                _lastSnapshot = ControllerSnapshot.Empty;
                UpdateVirtualConnectionLocked();
            }
        }

        public event EventHandler? ProUnlockedChanged;

        public bool ProUnlocked
        {
            get
            {
                lock (_syncRoot)
                {
                    return _proUnlocked;
                }
            }
        }

        /// <summary>
        /// Locking Pro can remove outputs that are currently held, so everything is released; the
        /// hook is told to reset its combo state and reconfigured for the new set of hooked inputs.
        /// </summary>
        public void SetProUnlocked(bool unlocked)
        {
            lock (_syncRoot)
            {
                if (_proUnlocked == unlocked)
                {
                    return;
                }

                _proUnlocked = unlocked;
                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                // Clears the poll-side combo keys to match the hook-side clear requested through
                // _resetHookState.
                _heldComboKeys.Clear();
                // The hook may miss a latched key's key-up across this change.
                _latchedShortcutSources.RemoveWhere(source => source is DesktopInput);
                _resetHookState = true;
                UpdateDesktopHookLocked();
                UpdateVirtualConnectionLocked();
            }

            _logger.Information("Pro features " + (unlocked ? "unlocked" : "locked") + ".");
            ProUnlockedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Enabling or disabling starts clean. Queued hook events are discarded so nothing from
        /// before the change is replayed, and _desktopActive makes the hook stop or resume
        /// enqueuing and swallowing.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            lock (_syncRoot)
            {
                if (_isEnabled == enabled)
                {
                    return;
                }

                _isEnabled = enabled;
                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _desktopEvents.Clear();
                _heldComboKeys.Clear();
                // The hook may miss a latched key's key-up across this change.
                _latchedShortcutSources.RemoveWhere(source => source is DesktopInput);
                _resetHookState = true;
                _desktopActive = enabled;
                UpdateDesktopHookLocked();
                UpdateVirtualConnectionLocked();
            }

            _logger.Information($"Controller mapper {(enabled ? "enabled" : "disabled")}.");
            EnabledChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Throws for anything but a single mappable button. Pad and Inherit outputs that fail
        /// validation become Disabled; other kinds are stored as given.
        /// </summary>
        public void SetMapping(ControllerButtons input, MappingOutput output)
        {
            if (!ControllerInputCatalog.IsMappableButton(input))
            {
                throw new ArgumentOutOfRangeException(nameof(input), "Only one standard controller button can be mapped at a time.");
            }

            if (MappingOutputKinds.IsPadOutput(output.Kind) || output.Kind == MappingOutputKind.Inherit)
            {
                if (!output.IsValid)
                {
                    output = MappingOutput.Disabled;
                }
            }

            lock (_syncRoot)
            {
                if (_mappings[input] == output)
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _mappings[input] = output;
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetLeftStickKeyboardMapping(StickKeyboardMapping mapping)
        {
            mapping = mapping.Normalized();
            lock (_syncRoot)
            {
                if (_leftStickKeyboardMapping == mapping)
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _leftStickKeyboardMapping = mapping;
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetRightStickMouseMapping(StickMouseMapping mapping)
        {
            mapping = mapping.Normalized();
            lock (_syncRoot)
            {
                if (_rightStickMouseMapping == mapping)
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _rightStickMouseMapping = mapping;
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetRightStickKeyboardMapping(StickKeyboardMapping mapping)
        {
            mapping = mapping.Normalized();
            lock (_syncRoot)
            {
                if (_rightStickKeyboardMapping == mapping)
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _rightStickKeyboardMapping = mapping;
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Combos are normalized first, key sequences drop buttons used by combos, and gestures
        /// drop buttons used by either, so a button belongs to at most one of the three.
        /// </summary>
        public void SetAdvancedMappings(
            IEnumerable<ComboMapping> comboMappings,
            IEnumerable<KeySequenceMapping> keySequenceMappings,
            IEnumerable<ButtonGestureMapping>? buttonGestureMappings = null)
        {
            var normalizedCombos = NormalizeComboMappings(comboMappings ?? Array.Empty<ComboMapping>());
            var normalizedSequences = NormalizeKeySequenceMappings(keySequenceMappings ?? Array.Empty<KeySequenceMapping>(), normalizedCombos);
            var normalizedGestures = NormalizeButtonGestureMappings(
                buttonGestureMappings ?? Array.Empty<ButtonGestureMapping>(),
                normalizedCombos,
                normalizedSequences);

            lock (_syncRoot)
            {
                if (_comboMappings.SequenceEqual(normalizedCombos)
                    && _keySequenceMappings.SequenceEqual(normalizedSequences)
                    && _buttonGestureMappings.SequenceEqual(normalizedGestures))
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _comboMappings.Clear();
                _comboMappings.AddRange(normalizedCombos);
                _keySequenceMappings.Clear();
                _keySequenceMappings.AddRange(normalizedSequences);
                _buttonGestureMappings.Clear();
                _buttonGestureMappings.AddRange(normalizedGestures);
                // Interpreters are recreated, so any tap or hold timing in progress is dropped
                // with the old gestures.
                _buttonGestureInterpreters.Clear();
                foreach (var gesture in normalizedGestures)
                {
                    _buttonGestureInterpreters.Add(gesture.Id, new ButtonGestureInterpreter(gesture));
                }
                // These unions are the reserved inputs that Poll and SubmitVirtualPadLocked keep
                // away from plain button mappings.
                _comboInputs = normalizedCombos.Aggregate(ControllerButtons.None,
                    (current, combo) => current | combo.FirstInput | combo.SecondInput);
                _keySequenceInputs = normalizedSequences.Aggregate(ControllerButtons.None,
                    (current, sequence) => current | sequence.Input);
                _buttonGestureInputs = normalizedGestures.Aggregate(ControllerButtons.None,
                    (current, gesture) => current | gesture.Input);
                // Rebuilt for the hook thread, which reads it without locking.
                _comboPartners = BuildComboPartners(normalizedCombos);
                UpdateDesktopHookLocked();
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetTriggerMappings(TriggerMapping leftTriggerMapping, TriggerMapping rightTriggerMapping)
        {
            leftTriggerMapping = leftTriggerMapping.Normalized();
            rightTriggerMapping = rightTriggerMapping.Normalized();
            lock (_syncRoot)
            {
                if (_leftTriggerMapping == leftTriggerMapping && _rightTriggerMapping == rightTriggerMapping)
                {
                    return;
                }

                ReleaseAllLocked();
                _lastSnapshot = ControllerSnapshot.Empty;
                _leftTriggerMapping = leftTriggerMapping;
                _rightTriggerMapping = rightTriggerMapping;
            }

            MappingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops the polling loop and detaches and disables the hook and raw input before taking
        /// the lock, then releases every output and switches the virtual pad off.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _pollingLoop.Dispose();
            if (_desktopHook is not null)
            {
                _desktopHook.Handler = null;
                _desktopHook.LockCursor = false;
                _desktopHook.Configure(false, false);
            }
            _rawMouse?.Configure(false);
            lock (_syncRoot)
            {
                // Set inside the lock, alongside the release, so the hook stops acting on events.
                _desktopActive = false;
                // _disposed is already true, so ReleaseAllLocked skips reconfiguring the hook that
                // was just switched off.
                ReleaseAllLocked();
            }

            if (_virtualController != null)
            {
                _virtualController.RumbleReceived -= OnVirtualRumble;
                _virtualController.Configure(VirtualControllerType.Off);
            }
        }

        /// <summary>
        /// One tick of the mapper; order matters because later steps read state that earlier steps
        /// update in the same tick.
        /// </summary>
        private void Poll()
        {
            // Skips the tick when disposed or when a previous tick still runs, instead of queuing
            // another.
            if (_disposed || Interlocked.Exchange(ref _isPolling, 1) != 0)
            {
                return;
            }

            try
            {
                Guid? controllerId;
                lock (_syncRoot)
                {
                    if (!_isEnabled)
                    {
                        return;
                    }

                    // The id is copied under the lock and TryGetState is then called outside it,
                    // so reading the controller does not hold _syncRoot.
                    controllerId = _controllerId;
                }

                var snapshot = ControllerSnapshot.Empty;
                var hasController = controllerId is { } id && _controllerProvider.TryGetState(id, out snapshot);
                lock (_syncRoot)
                {
                    // Rechecked after relocking: if the mapper was disabled or another controller
                    // selected while the state was read, this snapshot is dropped.
                    if (!_isEnabled || _controllerId != controllerId)
                    {
                        return;
                    }

                    // A selected controller that cannot be read is treated as idle: outputs are
                    // released once and the tick goes on with an empty snapshot, so desktop
                    // mappings keep working.
                    if (controllerId is not null && !hasController)
                    {
                        snapshot = ControllerSnapshot.Empty;
                        if (!_controllerLost)
                        {
                            _controllerLost = true;
                            ReleaseAllLocked();
                            _lastSnapshot = ControllerSnapshot.Empty;
                        }
                    }
                    else
                    {
                        _controllerLost = false;
                    }

                    // One atomic publish per poll; hook threads read the old or
                    // the new value, never a field pointing at a released id.
                    Volatile.Write(ref _publishedButtons, (int)snapshot.Buttons);
                    // Desktop events are applied first so held combo keys are current when
                    // UpdateCombosLocked runs later in this tick.
                    ProcessDesktopInputLocked(Stopwatch.GetTimestamp());
                    ReleaseDueSequenceOutputsLocked();
                    // Layer changes are applied before the button loop, so a press in this tick
                    // uses the newly active layer.
                    UpdateShiftLayersLocked(snapshot);
                    var reservedInputs = _comboInputs | _keySequenceInputs | _buttonGestureInputs;
                    // Shift buttons leave the press path only with Pro unlocked, matching
                    // UpdateShiftLayersLocked, which does nothing while Pro is locked.
                    var reservedForPressPath = reservedInputs | (_proUnlocked ? _shiftInputs : ControllerButtons.None);
                    foreach (var button in ControllerInputCatalog.Buttons)
                    {
                        // Acts only on edges: a button pressed in both snapshots starts nothing
                        // new.
                        if ((reservedForPressPath & button) == 0 && _lastSnapshot.IsPressed(button) != snapshot.IsPressed(button))
                        {
                            if (snapshot.IsPressed(button))
                            {
                                // Captured at press: a layer switched mid-hold can't strand it.
                                var output = EffectiveOutputLocked(button);
                                _heldButtonOutputs[button] = output;
                                StartBindingLocked(button, output);
                            }
                            else if (_heldButtonOutputs.Remove(button, out var output))
                            {
                                EndBindingLocked(button, output);
                            }
                        }
                    }

                    UpdateCombosLocked(snapshot);
                    TriggerKeySequencesLocked(snapshot);
                    UpdateButtonGesturesLocked(snapshot);
                    // Triggers, turbo and macro timers, and slice releases run after all new
                    // presses of this tick, so a turbo or macro started now acts in the same tick.
                    UpdateTriggersLocked(snapshot);
                    UpdateBindingsLocked(Stopwatch.GetTimestamp());
                    ReleaseDueSlicesLocked(Stopwatch.GetTimestamp());
                    // Deltas are taken once per tick and shared: the radial menu gets them first,
                    // and the mouse stick only when the menu does not claim them.
                    var (rawX, rawY) = _rawMouse?.TakeDelta() ?? (0, 0);
                    if (UpdateRadialLocked(snapshot, rawX, rawY))
                    {
                        rawX = 0;
                        rawY = 0;
                    }

                    // Stick mappings and the virtual pad use the snapshot with the radial's stick
                    // zeroed; triggers, gyro and combos use the full snapshot.
                    var stickSnapshot = WithoutRadialStick(snapshot);
                    UpdateStickKeyboardLocked(stickSnapshot.LeftStickX, stickSnapshot.LeftStickY, _leftStickKeyboardMapping, ref _activeLeftStickDirections);
                    UpdateStickKeyboardLocked(stickSnapshot.RightStickX, stickSnapshot.RightStickY, _rightStickKeyboardMapping, ref _activeRightStickDirections);
                    UpdateRightStickMouseLocked(stickSnapshot);
                    UpdateGyroMouseLocked(snapshot);
                    UpdateMouseStickLocked(Stopwatch.GetTimestamp(), rawX, rawY);
                    SubmitVirtualPadLocked(stickSnapshot, reservedInputs);
                    // Stored last so that every edge check in this tick compares against the
                    // previous poll. A latched pad source not pressed again in this tick was let
                    // go; a key stays latched until its key-up, a gesture until its button is up.
                    _lastSnapshot = snapshot;
                    // Guarded and reading the field, not the local, so a poll with nothing latched
                    // allocates no closure.
                    if (_latchedShortcutSources.Count > 0)
                    {
                        // A latched key stays until its key-up or until its mapping is removed; a
                        // gesture until its button is up or its mapping is removed; every other
                        // source, such as a button or trigger, lasts one tick.
                        _latchedShortcutSources.RemoveWhere(source => source switch
                        {
                            DesktopInput input => !_keyboardMouseByInput.ContainsKey(input),
                            ButtonGestureMapping gesture => !_lastSnapshot.IsPressed(gesture.Input) || !_buttonGestureMappings.Contains(gesture),
                            _ => true
                        });
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception in a tick releases everything and clears the snapshot, so no key
                // is left held; the next tick starts clean.
                _logger.Error("Controller mapping poll failed; all outputs were released.", exception);
                lock (_syncRoot)
                {
                    ReleaseAllLocked();
                    _lastSnapshot = ControllerSnapshot.Empty;
                }
            }
            finally
            {
                // Runs on every exit, including the early returns, so the gate never stays closed.
                Volatile.Write(ref _isPolling, 0);
            }
        }

        /// <summary>Runs on the low-level hook thread: must never block and returns whether to swallow.</summary>
        private bool OnDesktopInput(DesktopInput input, bool isDown)
        {
            // While inactive, events pass through unswallowed and nothing is queued.
            if (!_desktopActive)
            {
                return false;
            }

            // The reset is performed here because only this thread changes the hook-side combo
            // sets.
            if (_resetHookState)
            {
                _resetHookState = false;
                _hookHeldComboKeys.Clear();
                _hookComboSwallowed.Clear();
            }

            // Decide whether this key completes a combo. A combo takes precedence over a plain
            // rebinding of the same keys: once an assembled combo fires, the keys are hidden from
            // their own bindings.
            var isComboPart = _comboPartners.TryGetValue(input, out var partners);
            if (isComboPart)
            {
                if (isDown)
                {
                    // Add fails on an auto-repeat, so only the first key-down of a press can
                    // complete a combo. Example: with combo A+Q, pressing Q while A is held marks
                    // Q as swallowed.
                    if (_hookHeldComboKeys.Add(input) && CompletesCombo(partners!))
                    {
                        _hookComboSwallowed.Add(input);
                    }
                }
                else
                {
                    _hookHeldComboKeys.Remove(input);
                }

                // Once marked, every event for the key, repeats included, is swallowed and queued
                // as swallowed until its key-up clears the mark.
                if (_hookComboSwallowed.Contains(input))
                {
                    if (!isDown)
                    {
                        _hookComboSwallowed.Remove(input);
                    }

                    _desktopEvents.Enqueue((input, isDown, true));
                    return true;
                }
            }

            // Other events are queued if the input is mapped or is a combo part, and swallowed
            // only when mapped without KeepOriginal; a combo part that completes nothing reaches
            // applications.
            var hasLookup = _desktopLookup.TryGetValue(input, out var keepOriginal);
            if (hasLookup || isComboPart)
            {
                _desktopEvents.Enqueue((input, isDown, false));
            }

            return hasLookup && !keepOriginal;
        }

        private bool CompletesCombo(ComboPartners partners)
        {
            // Controller codes are read indirectly from the published atomic value because this
            // method executes on the low-level hook thread; a volatile read keeps that boundary
            // local to the field without introducing another synchronization path.
            if ((Volatile.Read(in _publishedButtons) & (int)partners.Buttons) != 0)
            {
                return true;
            }

            // Desktop partners count when the hook saw them go down, taken from the hook-side set,
            // not the poll's.
            foreach (var key in partners.Keys)
            {
                if (_hookHeldComboKeys.Contains(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For every combo part, the opposite parts it pairs with. Controller-only combos contribute
        /// nothing because low-level hooks observe keyboard, wheel and mouse buttons but never the
        /// controller itself.
        /// </summary>
        private static Dictionary<DesktopInput, ComboPartners> BuildComboPartners(IEnumerable<ComboMapping> combos)
        {
            var buttons = new Dictionary<DesktopInput, ControllerButtons>();
            var keys = new Dictionary<DesktopInput, List<DesktopInput>>();
            void Add(DesktopInput? side, ControllerButtons otherButton, DesktopInput? otherKey)
            {
                if (side is not { } input)
                {
                    return;
                }

                // The opposite side's button is None when that side is a desktop input, because
                // normalization clears the button of a desktop side.
                buttons[input] = (buttons.TryGetValue(input, out var current) ? current : ControllerButtons.None) | otherButton;
                if (!keys.TryGetValue(input, out var list))
                {
                    // An entry is created even without key partners, so every desktop combo part
                    // appears in the result and the hook treats it as a combo part.
                    keys[input] = list = new List<DesktopInput>();
                }

                if (otherKey is { } other)
                {
                    list.Add(other);
                }
            }

            foreach (var combo in combos)
            {
                Add(combo.FirstDesktop, combo.SecondInput, combo.SecondDesktop);
                Add(combo.SecondDesktop, combo.FirstInput, combo.FirstDesktop);
            }

            // Every key in keys also got an entry in buttons, so the lookup cannot miss.
            return keys.ToDictionary(
                pair => pair.Key,
                pair => new ComboPartners(buttons[pair.Key], pair.Value.ToArray()));
        }

        private void ProcessDesktopInputLocked(long now)
        {
            // Wheel notches arrive as instant press/release pairs; hold the output down briefly so
            // applications registering wheel presses by state still see them.
            if (_pendingWheelReleases.Count > 0)
            {
                // Iterates a copy because due entries are removed during the loop.
                foreach (var (input, due) in _pendingWheelReleases.ToArray())
                {
                    if (due <= now)
                    {
                        _pendingWheelReleases.Remove(input);
                        EndDesktopBindingLocked(input);
                    }
                }
            }

            while (_desktopEvents.TryDequeue(out var desktopEvent))
            {
                var (input, isDown, swallowed) = desktopEvent;
                // Combo keys are tracked from every event, swallowed or not, so UpdateCombosLocked
                // sees a swallowed key as held.
                if (_comboPartners.ContainsKey(input))
                {
                    if (isDown)
                    {
                        _heldComboKeys.Add(input);
                    }
                    else
                    {
                        _heldComboKeys.Remove(input);
                    }
                }

                // A key-up or a wheel notch ends the physical press that a latch stands for.
                if (input.IsWheel || !isDown)
                {
                    _latchedShortcutSources.Remove(input);
                }

                if (swallowed)
                {
                    // The key triggered a combo, so it must not also fire its own rebinding.
                    continue;
                }

                // Inputs that are only combo parts stop here; they have no binding of their own.
                if (!_keyboardMouseByInput.TryGetValue(input, out _))
                {
                    continue;
                }

                if (input.IsWheel)
                {
                    // A new notch before the last release first ends the previous binding, so the
                    // count drops to zero and the new notch is a real press.
                    if (_pendingWheelReleases.Remove(input))
                    {
                        EndDesktopBindingLocked(input);
                    }

                    if (_keyboardMouseByInput.TryGetValue(input, out var wheelMapping))
                    {
                        _heldDesktopInputs.Add(input);
                        StartBindingLocked(input, wheelMapping.Output);
                        // Each notch holds its output 30 ms, then the pending-release pass at the
                        // top of a later tick ends it.
                        _pendingWheelReleases[input] = now + Stopwatch.Frequency * 30 / 1000;
                    }
                }
                else if (isDown)
                {
                    // Add fails on auto-repeat key-downs, so repeats do not stack presses of the
                    // same output.
                    if (_heldDesktopInputs.Add(input) && _keyboardMouseByInput.TryGetValue(input, out var mapping))
                    {
                        StartBindingLocked(input, mapping.Output);
                    }
                }
                else
                {
                    EndDesktopBindingLocked(input);
                }
            }
        }

        /// <summary>
        /// Ends a desktop binding only if one was started, so a key-up without a recorded key-down
        /// does nothing.
        /// </summary>
        private void EndDesktopBindingLocked(DesktopInput input)
        {
            if (_heldDesktopInputs.Remove(input) && _keyboardMouseByInput.TryGetValue(input, out var mapping))
            {
                EndBindingLocked(input, mapping.Output);
            }
        }

        /// <summary>
        /// Derives from the current settings which hooks run, whether the cursor is pinned and
        /// whether raw mouse input is read; all are off while the mapper is disabled.
        /// </summary>
        private void UpdateDesktopHookLocked()
        {
            // Without Pro no keyboard or mouse input is hooked, neither for rebinding nor for
            // combos.
            var inputs = _proUnlocked
                ? _keyboardMouseMappings.Select(mapping => mapping.Input)
                    .Concat(_comboMappings.SelectMany(combo => combo.DesktopInputs))
                    .ToArray()
                : Array.Empty<DesktopInput>();
            var hookMouse = _proUnlocked && _radialMenus.Any(menu => menu.Selector == RadialSelector.Mouse);
            // The cursor is pinned for a Pro mouse stick set to lock it, or while a mouse-selector
            // menu is open.
            var lockCursor = _isEnabled && ((_proUnlocked && _mouseStickMapping.IsEnabled && _mouseStickMapping.LockCursor) || _radial?.Menu.Selector == RadialSelector.Mouse);
            if (_desktopHook is not null)
            {
                _desktopHook.LockCursor = lockCursor;
            }

            // A mouse radial needs the low-level hook too: once the cursor is pinned, SendInput
            // deltas arrive with flag 0, which is indistinguishable from hardware movement.
            _desktopHook?.Configure(
                _isEnabled && inputs.Any(input => !input.IsMouse),
                _isEnabled && (lockCursor || hookMouse || inputs.Any(input => input.IsMouse)));
            // Raw deltas feed both the mouse stick and mouse-selector menus.
            _rawMouse?.Configure(_isEnabled && (((_proUnlocked && _mouseStickMapping.IsEnabled) || hookMouse)));
        }

        /// <summary>
        /// Keeps at most 64 mappings, one per canonical input with the first winning, gives each a
        /// unique id, and turns invalid or Inherit outputs into Disabled while keeping the mapping.
        /// </summary>
        private static KeyboardMouseMapping[] NormalizeKeyboardMouseMappings(IEnumerable<KeyboardMouseMapping> mappings)
        {
            var normalized = new List<KeyboardMouseMapping>();
            var inputs = new HashSet<DesktopInput>();
            var ids = new HashSet<Guid>();

            foreach (var mapping in mappings)
            {
                if (mapping is null || normalized.Count >= 64)
                {
                    continue;
                }

                var input = mapping.Input.Canonical;
                if (!input.IsValid || !inputs.Add(input))
                {
                    continue;
                }

                var output = mapping.Output;
                if (!Enum.IsDefined(output.Kind) || !Enum.IsDefined(output.Key) || output.Kind == MappingOutputKind.Inherit || !output.IsValid)
                {
                    output = MappingOutput.Disabled;
                }

                var id = mapping.Id == Guid.Empty || !ids.Add(mapping.Id) ? Guid.NewGuid() : mapping.Id;
                ids.Add(id);
                normalized.Add(new KeyboardMouseMapping(id, input, output, mapping.KeepOriginal));
            }

            return normalized.ToArray();
        }

        /// <summary>
        /// Presses an output for one more holder; see _activeOutputs for the counting rule.
        /// </summary>
        private void PressOutputLocked(MappingOutput output)
        {
            if (output.Kind == MappingOutputKind.Disabled)
            {
                return;
            }

            // Already held by another source: only the count rises. Example: two buttons mapped to
            // Space send one key-down, and releasing one of them sends no key-up.
            if (_activeOutputs.TryGetValue(output, out var count))
            {
                _activeOutputs[output] = count + 1;
                return;
            }

            _activeOutputs.Add(output, 1);
            switch (output.Kind)
            {
                case MappingOutputKind.Keyboard:
                    // Modifiers go down before the key and are released after it (outputs release in reverse).
                    foreach (var modifier in ModifierKeysOf(output.Modifiers))
                    {
                        // Each modifier is pressed as its own counted keyboard output, so it is
                        // shared with, and survives, other outputs that use the same modifier.
                        PressOutputLocked(new MappingOutput(MappingOutputKind.Keyboard, modifier));
                    }

                    _keyboard.KeyDown(output.Key);
                    break;
                // A wheel notch is sent on the first press only; while counted, further presses of
                // the same wheel output scroll nothing.
                case MappingOutputKind.WheelUp:
                    _mouse.Wheel(WheelNotch);
                    break;
                case MappingOutputKind.WheelDown:
                    _mouse.Wheel(-WheelNotch);
                    break;
                case MappingOutputKind.LeftMouseButton:
                    _mouse.ButtonDown(MouseButton.Left);
                    break;
                case MappingOutputKind.RightMouseButton:
                    _mouse.ButtonDown(MouseButton.Right);
                    break;
                case MappingOutputKind.MiddleMouseButton:
                    _mouse.ButtonDown(MouseButton.Middle);
                    break;
                case MappingOutputKind.XButton1:
                    _mouse.ButtonDown(MouseButton.XButton1);
                    break;
                case MappingOutputKind.XButton2:
                    _mouse.ButtonDown(MouseButton.XButton2);
                    break;
                // Pad outputs only set bits that SubmitVirtualPadLocked reads later in the tick.
                case MappingOutputKind.ControllerButton:
                    _padOutputButtons |= output.PadButton;
                    break;
                case MappingOutputKind.ControllerAxis:
                    _padOutputAxes |= output.Axis;
                    break;
                // Shortcuts fire once when the count goes from 0 to 1, not on release.
                case MappingOutputKind.NextProfile:
                    RaiseShortcut(MapperShortcut.NextProfile);
                    break;
                case MappingOutputKind.PreviousProfile:
                    RaiseShortcut(MapperShortcut.PreviousProfile);
                    break;
                case MappingOutputKind.ToggleCrosshair:
                    RaiseShortcut(MapperShortcut.ToggleCrosshair);
                    break;
                case MappingOutputKind.Macro:
                    break;
            }
        }

        /// <summary>
        /// Common entry point for source-driven bindings: buttons, combos, triggers, desktop inputs
        /// and radial slices. It applies Pro gating, radial menus, shortcut latching, macros and
        /// the turbo or toggle behavior.
        /// </summary>
        private void StartBindingLocked(object source, MappingOutput output)
        {
            // Macros and radial menus are ignored entirely while Pro is locked.
            if (output.Kind == MappingOutputKind.Disabled || !IsRunnableLocked(output))
            {
                return;
            }

            if (output.Kind == MappingOutputKind.RadialMenu)
            {
                OpenRadialLocked(source, output.MenuId);
                return;
            }

            // A shortcut fires once per physical press, so the re-press after a reset is held silently.
            if (output.Kind.IsShortcut() && _heldShortcutSources.Add(source) && _latchedShortcutSources.Remove(source))
            {
                return;
            }

            // Press unless the kind supports behaviors and Pro is unlocked.
            var behavior = BehaviorOfLocked(output);
            if (output.Kind == MappingOutputKind.Macro)
            {
                // Toggle is the only meaningful macro repeat: pressing again stops it.
                if (behavior == OutputBehavior.Toggle && StopMacroLocked(source))
                {
                    return;
                }

                // Toggle and turbo run the macro in a loop; plain press runs it once.
                StartMacroLocked(source, output.MacroId, behavior != OutputBehavior.Press);
                return;
            }

            switch (behavior)
            {
                case OutputBehavior.Turbo:
                    // A new TurboState is up with a due time of 0, so the turbo pass later in the
                    // same tick presses the output at once.
                    _turbo[source] = new TurboState(output);
                    break;
                case OutputBehavior.Toggle:
                    // The second start of a toggle releases the latched output; ending the source
                    // never does.
                    if (_toggledOutputs.Remove(source, out var active))
                    {
                        ReleaseOutputLocked(active);
                    }
                    else
                    {
                        _toggledOutputs[source] = output;
                        PressOutputLocked(output);
                    }
                    break;
                default:
                    PressOutputLocked(output);
                    break;
            }
        }

        /// <summary>
        /// Counterpart of StartBindingLocked, called when a source's press ends.
        /// </summary>
        private void EndBindingLocked(object source, MappingOutput output)
        {
            // The held-shortcut mark ends with the press even if the output can no longer run
            // after a Pro change.
            _heldShortcutSources.Remove(source);
            if (!IsRunnableLocked(output))
            {
                return;
            }

            if (output.Kind == MappingOutputKind.RadialMenu)
            {
                // Releasing the source that opened the menu fires its selected slice.
                CloseRadialLocked(source, true);
                return;
            }

            var behavior = BehaviorOfLocked(output);
            if (output.Kind == MappingOutputKind.Macro)
            {
                // A macro runs on its own schedule: only turbo repeat stops it on release.
                if (behavior == OutputBehavior.Turbo)
                {
                    StopMacroLocked(source);
                }

                return;
            }

            switch (behavior)
            {
                case OutputBehavior.Turbo:
                    // The output is released only if the turbo cycle has it down at this moment.
                    if (_turbo.Remove(source, out var state) && state.IsDown)
                    {
                        ReleaseOutputLocked(state.Output);
                    }
                    break;
                case OutputBehavior.Toggle:
                    break;
                default:
                    ReleaseOutputLocked(output);
                    break;
            }
        }

        /// <summary>
        /// Macros and radial menus run only while Pro features are unlocked.
        /// </summary>
        private bool IsRunnableLocked(MappingOutput output)
        {
            return _proUnlocked
                || output.Kind is not (MappingOutputKind.Macro or MappingOutputKind.RadialMenu);
        }

        /// <summary>
        /// Without Pro every output behaves as a plain press, even if a turbo or toggle behavior is
        /// stored.
        /// </summary>
        private OutputBehavior BehaviorOfLocked(MappingOutput output)
        {
            return !MappingOutputKinds.SupportsBehavior(output.Kind) || !_proUnlocked
                ? OutputBehavior.Press
                : output.Behavior;
        }

        /// <summary>
        /// Advances turbo cycles and macro runs to the given time; a turbo pass can flip each
        /// output at most once per tick.
        /// </summary>
        private void UpdateBindingsLocked(long now)
        {
            foreach (var state in _turbo.Values)
            {
                if (now < state.NextTimestamp)
                {
                    continue;
                }

                if (state.IsDown)
                {
                    ReleaseOutputLocked(state.Output);
                }
                else
                {
                    PressOutputLocked(state.Output);
                }

                state.IsDown = !state.IsDown;
                // Each half-cycle lasts Frequency / (rate * 2). Example: a rate of 10 gives 50 ms
                // down and 50 ms up, ten presses per second.
                state.NextTimestamp = now + Stopwatch.Frequency / (state.Output.EffectiveRate * 2L);
            }

            // Walks backwards so finished runs can be removed in place.
            for (var i = _macroRuns.Count - 1; i >= 0; i--)
            {
                if (!AdvanceMacroLocked(_macroRuns[i], now))
                {
                    _macroRuns.RemoveAt(i);
                }
            }
        }

        private void StartMacroLocked(object source, Guid macroId, bool loop)
        {
            var macro = _macros.FirstOrDefault(candidate => candidate.Id == macroId);
            // A second start from the same source while its macro runs is ignored, as are unknown
            // ids and macros without steps.
            if (macro is null || macro.Steps.Length == 0 || _macroRuns.Any(run => Equals(run.Source, source)))
            {
                return;
            }

            // Taps and clicks are expanded once, when the run starts.
            _macroRuns.Add(new MacroRun(source, ExpandSteps(macro.Steps), loop));
        }

        private bool StopMacroLocked(object source)
        {
            var run = _macroRuns.FirstOrDefault(candidate => Equals(candidate.Source, source));
            if (run is null)
            {
                return false;
            }

            ReleaseMacroHeldLocked(run);
            _macroRuns.Remove(run);
            return true;
        }

        /// <summary>Executes steps until a wait is due; returns false when the run has finished for good.</summary>
        private bool AdvanceMacroLocked(MacroRun run, long now)
        {
            while (run.DueTimestamp <= now)
            {
                if (run.Index >= run.Steps.Length)
                {
                    if (!run.Loop)
                    {
                        // A one-shot run releases whatever it still holds when it reaches the end.
                        ReleaseMacroHeldLocked(run);
                        return false;
                    }

                    if (!run.HasWait)
                    {
                        // A wait-less macro must not spin the poll thread; pace repeats at 100 Hz.
                        run.Index = 0;
                        // With a Stopwatch frequency of 10,000,000 this pauses 100,000 ticks, 10
                        // ms, before the next pass.
                        run.DueTimestamp = now + Stopwatch.Frequency / 100;
                        return true;
                    }

                    // A looping run with waits restarts at once; its waits pace it.
                    run.Index = 0;
                }

                var step = run.Steps[run.Index++];
                switch (step.Kind)
                {
                    case MacroStepKind.KeyDown:
                        PressHeldLocked(run, new MappingOutput(MappingOutputKind.Keyboard, step.Key));
                        break;
                    case MacroStepKind.KeyUp:
                        ReleaseHeldLocked(run, new MappingOutput(MappingOutputKind.Keyboard, step.Key));
                        break;
                    case MacroStepKind.MouseDown:
                        PressHeldLocked(run, MouseOutput(step.Mouse));
                        break;
                    case MacroStepKind.MouseUp:
                        ReleaseHeldLocked(run, MouseOutput(step.Mouse));
                        break;
                    case MacroStepKind.WheelUp:
                        // Wheel steps go straight to the mouse and are neither counted nor held by
                        // the run.
                        _mouse.Wheel(WheelNotch);
                        break;
                    case MacroStepKind.WheelDown:
                        _mouse.Wheel(-WheelNotch);
                        break;
                    case MacroStepKind.Wait:
                        // Measured from this tick's time, so a 30 ms wait ends 0.03 * Frequency
                        // ticks after the tick that reached it.
                        run.DueTimestamp = now + (long)(step.Milliseconds * (Stopwatch.Frequency / 1000d));
                        return true;
                }
            }

            return true;
        }

        /// <summary>
        /// The run's own Held list stops a repeated down step from stacking counts and tells
        /// StopMacroLocked exactly what to release.
        /// </summary>
        private void PressHeldLocked(MacroRun run, MappingOutput output)
        {
            if (!run.Held.Contains(output))
            {
                run.Held.Add(output);
                PressOutputLocked(output);
            }
        }

        private void ReleaseHeldLocked(MacroRun run, MappingOutput output)
        {
            if (run.Held.Remove(output))
            {
                ReleaseOutputLocked(output);
            }
        }

        private void ReleaseMacroHeldLocked(MacroRun run)
        {
            foreach (var output in run.Held)
            {
                ReleaseOutputLocked(output);
            }

            run.Held.Clear();
        }

        /// <summary>Expands click and tap steps into their atomic press/wait/release components.</summary>
        private static MacroStep[] ExpandSteps(IEnumerable<MacroStep> steps)
        {
            var expanded = new List<MacroStep>();
            foreach (var step in steps)
            {
                switch (step.Kind)
                {
                    case MacroStepKind.KeyTap:
                        expanded.Add(step with { Kind = MacroStepKind.KeyDown });
                        expanded.Add(new MacroStep(MacroStepKind.Wait, Milliseconds: 30));
                        expanded.Add(step with { Kind = MacroStepKind.KeyUp });
                        break;
                    case MacroStepKind.MouseClick:
                        expanded.Add(step with { Kind = MacroStepKind.MouseDown });
                        expanded.Add(new MacroStep(MacroStepKind.Wait, Milliseconds: 30));
                        expanded.Add(step with { Kind = MacroStepKind.MouseUp });
                        break;
                    default:
                        expanded.Add(step);
                        break;
                }
            }

            return expanded.ToArray();
        }

        /// <summary>
        /// Any button not listed maps to the left mouse button.
        /// </summary>
        private static MappingOutput MouseOutput(MouseButton button) => new(button switch
        {
            MouseButton.Right => MappingOutputKind.RightMouseButton,
            MouseButton.Middle => MappingOutputKind.MiddleMouseButton,
            MouseButton.XButton1 => MappingOutputKind.XButton1,
            MouseButton.XButton2 => MappingOutputKind.XButton2,
            _ => MappingOutputKind.LeftMouseButton
        });

        /// <summary>
        /// Yields left-hand modifier keys in Ctrl, Shift, Alt, Windows order; release walks this
        /// order backwards.
        /// </summary>
        private static IEnumerable<Key> ModifierKeysOf(ModifierKeys modifiers)
        {
            if ((modifiers & ModifierKeys.Control) != 0)
            {
                yield return Key.LeftCtrl;
            }

            if ((modifiers & ModifierKeys.Shift) != 0)
            {
                yield return Key.LeftShift;
            }

            if ((modifiers & ModifierKeys.Alt) != 0)
            {
                yield return Key.LeftAlt;
            }

            if ((modifiers & ModifierKeys.Windows) != 0)
            {
                yield return Key.LWin;
            }
        }

        /// <summary>
        /// Handlers run on a pool thread, not inside the locked press path that raised them.
        /// </summary>
        private void RaiseShortcut(MapperShortcut shortcut)
        {
            ThreadPool.QueueUserWorkItem(
                _ => ShortcutTriggered?.Invoke(this, shortcut));
        }

        /// <summary>The active shift layer's override for the button, falling back to the base.</summary>
        private MappingOutput EffectiveOutputLocked(ControllerButtons button)
        {
            // The layer's override is used only when the active layer still exists and defines one
            // for this button; otherwise the base mapping applies.
            if (_activeLayerId is { } layerId
                && _shiftLayers.FirstOrDefault(layer => layer.Id == layerId) is { } layer
                && layer.OutputFor(button) is { } output)
            {
                return output;
            }

            return _mappings[button];
        }

        private void UpdateShiftLayersLocked(ControllerSnapshot snapshot)
        {
            // Without layers or without Pro the layer state is left as it is.
            if (_shiftLayers.Count == 0 || !_proUnlocked)
            {
                return;
            }

            // Processed before any layer output changes, so every press and release in this poll
            // still pairs with the descriptor that started it.
            foreach (var layer in _shiftLayers)
            {
                var wasHeld = _lastSnapshot.IsPressed(layer.ShiftButton);
                var isHeld = snapshot.IsPressed(layer.ShiftButton);
                if (wasHeld == isHeld)
                {
                    continue;
                }

                // A hold layer is removed and re-added on press, moving it to the end. Example:
                // holding the first layer's button, then the second's, activates the second;
                // letting the second go returns to the first.
                if (layer.Mode == ShiftLayerMode.Hold)
                {
                    _heldLayerIds.Remove(layer.Id);
                    if (isHeld)
                    {
                        _heldLayerIds.Add(layer.Id);
                    }
                }
                else if (isHeld)
                {
                    // Pressing a toggle layer's button turns it off if it is the toggled layer,
                    // otherwise switches to it; its release does nothing.
                    _toggledLayerId = _toggledLayerId == layer.Id ? null : layer.Id;
                }
            }

            UpdateActiveLayerLocked();
        }

        private void UpdateActiveLayerLocked()
        {
            // The most recently held hold layer wins over the toggled layer.
            var active = _heldLayerIds.Count > 0 ? _heldLayerIds[^1] : _toggledLayerId;
            if (active == _activeLayerId)
            {
                return;
            }

            _activeLayerId = active;
            // Queued to the thread pool so handlers never run under the lock.
            ThreadPool.QueueUserWorkItem(_ => ActiveLayerChanged?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Releases one holder of an output; disabled or unheld outputs are ignored, so unmatched
        /// releases do nothing.
        /// </summary>
        private void ReleaseOutputLocked(MappingOutput output)
        {
            if (output.Kind == MappingOutputKind.Disabled || !_activeOutputs.TryGetValue(output, out var count))
            {
                return;
            }

            if (count > 1)
            {
                _activeOutputs[output] = count - 1;
                return;
            }

            _activeOutputs.Remove(output);
            switch (output.Kind)
            {
                case MappingOutputKind.Keyboard:
                    _keyboard.KeyUp(output.Key);
                    // Modifiers go up in reverse of the order they were pressed.
                    foreach (var modifier in ModifierKeysOf(output.Modifiers).Reverse())
                    {
                        ReleaseOutputLocked(new MappingOutput(MappingOutputKind.Keyboard, modifier));
                    }
                    break;
                case MappingOutputKind.LeftMouseButton:
                    _mouse.ButtonUp(MouseButton.Left);
                    break;
                case MappingOutputKind.RightMouseButton:
                    _mouse.ButtonUp(MouseButton.Right);
                    break;
                case MappingOutputKind.MiddleMouseButton:
                    _mouse.ButtonUp(MouseButton.Middle);
                    break;
                case MappingOutputKind.XButton1:
                    _mouse.ButtonUp(MouseButton.XButton1);
                    break;
                case MappingOutputKind.XButton2:
                    _mouse.ButtonUp(MouseButton.XButton2);
                    break;
                case MappingOutputKind.ControllerButton:
                    _padOutputButtons &= ~output.PadButton;
                    break;
                case MappingOutputKind.ControllerAxis:
                    _padOutputAxes &= ~output.Axis;
                    break;
            }
        }

        /// <summary>
        /// Builds the pad state from unmapped physical buttons, bound pad outputs, and sticks and
        /// triggers not claimed by other mappings, then submits it.
        /// </summary>
        private void SubmitVirtualPadLocked(ControllerSnapshot snapshot, ControllerButtons reservedInputs)
        {
            if (_virtualController == null || _virtualControllerType == VirtualControllerType.Off)
            {
                return;
            }

            // Only buttons whose output is Disabled pass through from the physical pad; reserved
            // and shift buttons never pass through.
            var unmappedButtons = ControllerButtons.None;
            var reservedForPressPath = reservedInputs | (_proUnlocked ? _shiftInputs : ControllerButtons.None);
            foreach (var button in ControllerInputCatalog.Buttons)
            {
                if ((reservedForPressPath & button) != 0)
                {
                    continue;
                }

                // A held button keeps its press-time output for every mode, including turbo and toggle.
                var output = _heldButtonOutputs.TryGetValue(button, out var held)
                    ? held
                    : EffectiveOutputLocked(button);
                if (output.Kind == MappingOutputKind.Disabled)
                {
                    unmappedButtons |= button;
                }
            }
            // A stick passes through only when none of its keyboard or mouse mappings use it.
            var sendLeftStick = !_leftStickKeyboardMapping.IsEnabled;
            var sendRightStick = !_rightStickKeyboardMapping.IsEnabled
                && !_rightStickMouseMapping.IsEnabled;
            // A bound trigger replaces the pad's raw trigger so the binding neither duplicates
            // nor contradicts the physical trigger.
            var sendLeftTrigger = _leftTriggerMapping.Output.Kind == MappingOutputKind.Disabled;
            var sendRightTrigger = _rightTriggerMapping.Output.Kind == MappingOutputKind.Disabled;
            var padAxes = _padOutputAxes;
            // A bound direction for a stick replaces the whole stick with the value PadAxes.Stick
            // builds from the held directions; otherwise the physical stick or zero is used.
            var (leftX, leftY) = (padAxes & (PadAxis.LeftStickUp | PadAxis.LeftStickDown | PadAxis.LeftStickLeft | PadAxis.LeftStickRight)) != 0
                ? PadAxes.Stick(padAxes, PadAxis.LeftStickUp, PadAxis.LeftStickDown, PadAxis.LeftStickLeft, PadAxis.LeftStickRight)
                : sendLeftStick ? (snapshot.LeftStickX, snapshot.LeftStickY) : (0f, 0f);
            var (rightX, rightY) = (padAxes & (PadAxis.RightStickUp | PadAxis.RightStickDown | PadAxis.RightStickLeft | PadAxis.RightStickRight)) != 0
                ? PadAxes.Stick(padAxes, PadAxis.RightStickUp, PadAxis.RightStickDown, PadAxis.RightStickLeft, PadAxis.RightStickRight)
                : sendRightStick ? (snapshot.RightStickX, snapshot.RightStickY) : (0f, 0f);
            // With Pro, the mouse-stick virtual target overrides whichever stick it claims.
            if (_proUnlocked && _mouseStickMapping.Target == MouseStickTarget.LeftStick && (padAxes & (PadAxis.LeftStickUp | PadAxis.LeftStickDown | PadAxis.LeftStickLeft | PadAxis.LeftStickRight)) == 0)
            {
                (leftX, leftY) = (_mouseStickX, _mouseStickY);
            }
            else if (_proUnlocked && _mouseStickMapping.Target == MouseStickTarget.RightStick && (padAxes & (PadAxis.RightStickUp | PadAxis.RightStickDown | PadAxis.RightStickLeft | PadAxis.RightStickRight)) == 0)
            {
                (rightX, rightY) = (_mouseStickX, _mouseStickY);
            }
            var state = new VirtualPadState(
                (snapshot.Buttons & unmappedButtons) | _padOutputButtons,
                leftX,
                leftY,
                rightX,
                rightY,
                (padAxes & PadAxis.LeftTrigger) != 0 ? 1f : (sendLeftTrigger ? snapshot.LeftTrigger : 0f),
                (padAxes & PadAxis.RightTrigger) != 0 ? 1f : (sendRightTrigger ? snapshot.RightTrigger : 0f));
            _virtualController.Submit(state);
        }

        /// <summary>
        /// Connects the configured pad type only while enabled and there is something to drive it:
        /// a selected controller, or with Pro a mouse stick or a keyboard or mouse mapping with a
        /// pad output.
        /// </summary>
        private void UpdateVirtualConnectionLocked()
        {
            if (_virtualController is null)
            {
                return;
            }

            var hasControllerOutput = _controllerId.HasValue
                || (_proUnlocked && (_mouseStickMapping.IsEnabled
                    || _keyboardMouseMappings.Any(mapping => MappingOutputKinds.IsPadOutput(mapping.Output.Kind))));
            var type = _isEnabled && hasControllerOutput ? _virtualControllerType : VirtualControllerType.Off;
            _virtualController.Configure(type);
            if (type == VirtualControllerType.Off)
            {
                // Turning the pad off also stops rumble forwarded to the physical controller.
                StopRumbleLocked();
            }
        }

        /// <summary>
        /// Forwards rumble the virtual pad receives to the selected physical controller, only while
        /// enabled and when the provider can rumble.
        /// </summary>
        private void OnVirtualRumble(object? sender, VirtualRumbleEventArgs e)
        {
            lock (_syncRoot)
            {
                if (_disposed || !_isEnabled || _controllerId is not { } controllerId || _rumbleProvider is null)
                {
                    return;
                }

                _isRumbling = e.LowFrequency > 0f || e.HighFrequency > 0f;
                _rumbleProvider.TrySetRumble(controllerId, e.LowFrequency, e.HighFrequency);
            }
        }

        /// <summary>
        /// Sends a zero rumble only if the last forwarded rumble was non-zero, then clears the
        /// flag.
        /// </summary>
        private void StopRumbleLocked()
        {
            if (_isRumbling && _controllerId is { } controllerId)
            {
                _rumbleProvider?.TrySetRumble(controllerId, 0f, 0f);
            }
            _isRumbling = false;
        }

        /// <summary>
        /// Turns one stick into up to two held direction keys, so diagonals press both. Example:
        /// deadzone 0.5 at (0.6, 0.7) holds Up and Right; a disabled mapping yields no directions
        /// and releases any held keys.
        /// </summary>
        private void UpdateStickKeyboardLocked(float x, float y, StickKeyboardMapping mapping, ref StickDirections activeDirections)
        {
            var currentDirections = StickDirections.None;
            if (mapping.IsEnabled)
            {
                if (y >= mapping.Deadzone)
                {
                    currentDirections |= StickDirections.Up;
                }

                if (y <= -mapping.Deadzone)
                {
                    currentDirections |= StickDirections.Down;
                }

                if (x <= -mapping.Deadzone)
                {
                    currentDirections |= StickDirections.Left;
                }

                if (x >= mapping.Deadzone)
                {
                    currentDirections |= StickDirections.Right;
                }
            }

            // Keys come from the current mapping; a mapping change goes through ReleaseAllLocked,
            // which clears the previous directions, so no key from an old mapping is left held.
            UpdateStickDirectionLocked(StickDirections.Up, mapping.UpKey, activeDirections, currentDirections);
            UpdateStickDirectionLocked(StickDirections.Down, mapping.DownKey, activeDirections, currentDirections);
            UpdateStickDirectionLocked(StickDirections.Left, mapping.LeftKey, activeDirections, currentDirections);
            UpdateStickDirectionLocked(StickDirections.Right, mapping.RightKey, activeDirections, currentDirections);
            activeDirections = currentDirections;
        }

        /// <summary>
        /// A combo starts its output when both parts become held and ends it when either is let go,
        /// using the combo id as binding source.
        /// </summary>
        private void UpdateCombosLocked(ControllerSnapshot snapshot)
        {
            foreach (var combo in _comboMappings)
            {
                var isCurrentlyActive = IsComboPartHeld(snapshot, combo.FirstInput, combo.FirstDesktop)
                    && IsComboPartHeld(snapshot, combo.SecondInput, combo.SecondDesktop);
                var wasActive = _activeComboIds.Contains(combo.Id);
                if (isCurrentlyActive == wasActive)
                {
                    continue;
                }

                if (isCurrentlyActive)
                {
                    _activeComboIds.Add(combo.Id);
                    StartBindingLocked(combo.Id, combo.Output);
                }
                else
                {
                    _activeComboIds.Remove(combo.Id);
                    EndBindingLocked(combo.Id, combo.Output);
                }
            }
        }

        /// <summary>
        /// A desktop side reads the poll-side held keys; a controller side reads the snapshot.
        /// </summary>
        private bool IsComboPartHeld(ControllerSnapshot snapshot, ControllerButtons button, DesktopInput? desktop)
        {
            return desktop is { } input
                ? _heldComboKeys.Contains(input)
                : snapshot.IsPressed(button);
        }

        /// <summary>
        /// Presses the sequence key on a button's rising edge and schedules its release; letting
        /// the button go earlier does not release it.
        /// </summary>
        private void TriggerKeySequencesLocked(ControllerSnapshot snapshot)
        {
            foreach (var sequence in _keySequenceMappings)
            {
                if (!_lastSnapshot.IsPressed(sequence.Input) && snapshot.IsPressed(sequence.Input))
                {
                    var output = new MappingOutput(MappingOutputKind.Keyboard, sequence.Key);
                    PressOutputLocked(output);
                    // Rounded up so the hold is never shorter than asked: 100 ms at a frequency of
                    // 10,000,000 gives 1,000,000 ticks.
                    var dueTimestamp = Stopwatch.GetTimestamp()
                        + (long)Math.Ceiling(sequence.HoldDurationMilliseconds * Stopwatch.Frequency / 1000.0);
                    _pendingSequenceReleases.Add(new PendingSequenceRelease(output, dueTimestamp));
                }
            }
        }

        private void UpdateButtonGesturesLocked(ControllerSnapshot snapshot)
        {
            var nowTimestamp = Stopwatch.GetTimestamp();
            // Gesture timing is passed to the interpreters in milliseconds derived from the
            // Stopwatch.
            var nowMilliseconds = nowTimestamp * 1000.0 / Stopwatch.Frequency;
            foreach (var gesture in _buttonGestureMappings)
            {
                if (!_buttonGestureInterpreters.TryGetValue(gesture.Id, out var interpreter))
                {
                    continue;
                }

                // A shortcut hold is latched across the reset its switch causes, and the rest of
                // that press reads as released: no tap, double tap or second hold.
                foreach (var eventKind in interpreter.Update(snapshot.IsPressed(gesture.Input) && !_latchedShortcutSources.Contains(gesture), nowMilliseconds))
                {
                    switch (eventKind)
                    {
                        case ButtonGestureEventKind.Tap:
                            PulseOutputLocked(gesture.TapOutput, gesture.OutputDurationMilliseconds, nowTimestamp);
                            break;
                        case ButtonGestureEventKind.HoldStarted:
                            // A shortcut hold is marked held so a reset it causes latches the
                            // gesture and the rest of the press is ignored.
                            if (gesture.HoldOutput.Kind.IsShortcut())
                            {
                                _heldShortcutSources.Add(gesture);
                            }

                            // Hold outputs are pressed directly, not through StartBindingLocked,
                            // so they get no turbo or toggle behavior.
                            PressOutputLocked(gesture.HoldOutput);
                            break;
                        case ButtonGestureEventKind.HoldReleased:
                            _heldShortcutSources.Remove(gesture);
                            ReleaseOutputLocked(gesture.HoldOutput);
                            break;
                        case ButtonGestureEventKind.DoubleTap:
                            PulseOutputLocked(gesture.DoubleTapOutput, gesture.OutputDurationMilliseconds, nowTimestamp);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Presses an output and schedules its release after the duration, clamped to 20 to 500 ms;
        /// 50 ms at a frequency of 10,000,000 is 500,000 ticks.
        /// </summary>
        private void PulseOutputLocked(MappingOutput output, int durationMilliseconds, long nowTimestamp)
        {
            if (output.Kind == MappingOutputKind.Disabled)
            {
                return;
            }

            PressOutputLocked(output);
            var dueTimestamp = nowTimestamp
                + (long)Math.Ceiling(Math.Clamp(durationMilliseconds, 20, 500) * Stopwatch.Frequency / 1000.0);
            _pendingSequenceReleases.Add(new PendingSequenceRelease(output, dueTimestamp));
        }

        private void ReleaseDueSequenceOutputsLocked()
        {
            if (_pendingSequenceReleases.Count == 0)
            {
                return;
            }

            var now = Stopwatch.GetTimestamp();
            // Walks backwards so due entries can be removed in place.
            for (var index = _pendingSequenceReleases.Count - 1; index >= 0; index--)
            {
                var pendingRelease = _pendingSequenceReleases[index];
                if (pendingRelease.DueTimestamp > now)
                {
                    continue;
                }

                ReleaseOutputLocked(pendingRelease.Output);
                _pendingSequenceReleases.RemoveAt(index);
            }
        }

        private void UpdateTriggersLocked(ControllerSnapshot snapshot)
        {
            UpdateTriggerLocked(LeftTriggerSource, snapshot.LeftTrigger, _leftTriggerMapping, ref _isLeftTriggerActive);
            UpdateTriggerLocked(RightTriggerSource, snapshot.RightTrigger, _rightTriggerMapping, ref _isRightTriggerActive);
        }

        /// <summary>
        /// A trigger is active at or above its threshold and only with an enabled output; only
        /// changes start or end the binding.
        /// </summary>
        private void UpdateTriggerLocked(object source, float value, TriggerMapping mapping, ref bool wasActive)
        {
            var isActive = mapping.Output.Kind != MappingOutputKind.Disabled && value >= mapping.Threshold;
            if (isActive == wasActive)
            {
                return;
            }

            wasActive = isActive;
            if (isActive)
            {
                // Triggers ride the same turbo/toggle dispatcher as buttons; key is the stable source.
                StartBindingLocked(source, mapping.Output);
            }
            else
            {
                EndBindingLocked(source, mapping.Output);
            }
        }

        /// <summary>
        /// Presses or releases one direction key only when that direction changed since the last
        /// tick.
        /// </summary>
        private void UpdateStickDirectionLocked(
            StickDirections direction,
            Key key,
            StickDirections previousDirections,
            StickDirections currentDirections)
        {
            var wasPressed = (previousDirections & direction) != 0;
            var isPressed = (currentDirections & direction) != 0;
            if (wasPressed == isPressed)
            {
                return;
            }

            var output = new MappingOutput(MappingOutputKind.Keyboard, key);
            if (isPressed)
            {
                PressOutputLocked(output);
            }
            else
            {
                ReleaseOutputLocked(output);
            }
        }

        /// <summary>
        /// Moves the mouse from the right stick: the shaped target is smoothed, scaled by
        /// sensitivity and elapsed time, and added to a remainder whose whole units are sent.
        /// Example: sensitivity 1000, smoothed 0.5 and 1 ms add 0.5 per tick, one pixel every two
        /// ticks.
        /// </summary>
        private void UpdateRightStickMouseLocked(ControllerSnapshot snapshot)
        {
            var mapping = _rightStickMouseMapping;
            // Read every tick even when the mapping is off, so the time base stays current and the
            // smoothed value decays toward zero.
            var elapsedSeconds = GetRightStickMouseElapsedSeconds();
            var (targetX, targetY) = CalculateRightStickTarget(snapshot, mapping);
            var smoothingRate = 1.0 - Math.Pow(mapping.Smoothing, elapsedSeconds / SmoothingReferenceSeconds);
            _smoothedRightStickX += (targetX - _smoothedRightStickX) * smoothingRate;
            _smoothedRightStickY += (targetY - _smoothedRightStickY) * smoothingRate;
            _rightStickMouseRemainderX += _smoothedRightStickX * mapping.SensitivityX * elapsedSeconds;
            _rightStickMouseRemainderY += _smoothedRightStickY * mapping.SensitivityY * elapsedSeconds;
            var deltaX = TakeWholeMouseUnits(ref _rightStickMouseRemainderX);
            var deltaY = TakeWholeMouseUnits(ref _rightStickMouseRemainderY);
            if (deltaX != 0 || deltaY != 0)
            {
                _mouse.MoveRelative(deltaX, deltaY);
            }
        }

        /// <summary>
        /// Moves the mouse from the gyro while enabled, Pro is unlocked, the snapshot has gyro data
        /// and the activation button allows it.
        /// </summary>
        private void UpdateGyroMouseLocked(ControllerSnapshot snapshot)
        {
            var mapping = _gyroMapping;
            var now = Stopwatch.GetTimestamp();
            var lastTimestamp = _lastGyroTimestamp;
            // The timestamp is updated even while inactive, so the first active tick uses a short
            // elapsed time.
            _lastGyroTimestamp = now;
            bool active;
            switch (mapping.Activation)
            {
                case GyroActivation.WhileHeld: active = snapshot.IsPressed(mapping.Button); break;
                case GyroActivation.OffWhileHeld: active = !snapshot.IsPressed(mapping.Button); break;
                default: active = true; break;
            }

            // The first tick after a reset has no previous time and only records it; inactive
            // ticks drop any fractional motion.
            if (!(mapping.IsEnabled && _proUnlocked && snapshot.HasGyro && active) || lastTimestamp == 0)
            {
                _gyroRemainderX = 0;
                _gyroRemainderY = 0;
                return;
            }

            // Capped at 25 ms so a stalled tick cannot turn one rate sample into a large jump.
            var elapsedSeconds = Math.Clamp((now - lastTimestamp) / (double)Stopwatch.Frequency, 0, 0.025);
            var turnRate = (mapping.TurnAxis == GyroTurnAxis.Roll ? snapshot.GyroRoll : snapshot.GyroYaw) * DegreesPerRadian;
            var pitchRate = snapshot.GyroPitch * DegreesPerRadian;
            turnRate = ApplyGyroDeadzone(turnRate, mapping.Deadzone);
            pitchRate = ApplyGyroDeadzone(pitchRate, mapping.Deadzone);
            // The turn rate is negated for horizontal movement; pitch is negated too unless
            // InvertY is set.
            _gyroRemainderX += -turnRate * mapping.SensitivityX * elapsedSeconds;
            _gyroRemainderY += (mapping.InvertY ? pitchRate : -pitchRate) * mapping.SensitivityY * elapsedSeconds;
            var deltaX = TakeWholeMouseUnits(ref _gyroRemainderX);
            var deltaY = TakeWholeMouseUnits(ref _gyroRemainderY);
            if (deltaX != 0 || deltaY != 0)
            {
                _mouse.MoveRelative(deltaX, deltaY);
            }
        }

        /// <summary>
        /// Turns raw mouse motion into a virtual stick position: deltas become a smoothed velocity,
        /// scaled by FullSpeed, and mapped through an anti-deadzone so small motion still moves the
        /// stick.
        /// </summary>
        private void UpdateMouseStickLocked(long now, int deltaX, int deltaY)
        {
            var mapping = _mouseStickMapping;
            var last = _lastMouseStickTimestamp;
            _lastMouseStickTimestamp = now;
            // With the mapping off, Pro locked, or no previous tick, velocity and position are
            // zeroed so the stick rests at center.
            if (!mapping.IsEnabled || !_proUnlocked || last == 0)
            {
                _mouseVelocityX = 0;
                _mouseVelocityY = 0;
                _mouseStickX = 0;
                _mouseStickY = 0;
                return;
            }

            var elapsed = Math.Clamp((now - last) / (double)Stopwatch.Frequency, 0.0002, 0.05);
            // Exponential smoothing with a time constant of SmoothingMilliseconds; 0 or less
            // follows the latest delta at once.
            var response = mapping.SmoothingMilliseconds <= 0
                ? 1.0
                : 1.0 - Math.Exp(-elapsed * 1000 / mapping.SmoothingMilliseconds);
            _mouseVelocityX += (deltaX / elapsed - _mouseVelocityX) * response;
            _mouseVelocityY += (deltaY / elapsed - _mouseVelocityY) * response;
            var normalizedX = _mouseVelocityX / mapping.FullSpeed;
            // Raw y grows downward, so it is negated unless InvertY is set, making upward motion a
            // positive stick value.
            var normalizedY = (mapping.InvertY ? _mouseVelocityY : -_mouseVelocityY) / mapping.FullSpeed;
            var magnitude = Math.Sqrt(normalizedX * normalizedX + normalizedY * normalizedY);
            // Below 1 percent of full speed the stick reads as centered.
            if (magnitude < 0.01)
            {
                _mouseStickX = 0;
                _mouseStickY = 0;
                return;
            }

            // Example: AntiDeadzone 0.2 and a normalized speed of 0.25 give 0.2 + 0.8 * 0.25 =
            // 0.4; any speed at or above FullSpeed gives 1.
            var scaledMagnitude = Math.Min(1, mapping.AntiDeadzone + (1 - mapping.AntiDeadzone) * Math.Min(1, magnitude));
            _mouseStickX = (float)(normalizedX / magnitude * scaledMagnitude);
            _mouseStickY = (float)(normalizedY / magnitude * scaledMagnitude);
        }

        /// <summary>
        /// Also zeroes the timestamp, so the next tick counts as a first tick.
        /// </summary>
        private void ResetMouseStickLocked()
        {
            _mouseVelocityX = 0;
            _mouseVelocityY = 0;
            _mouseStickX = 0;
            _mouseStickY = 0;
            _lastMouseStickTimestamp = 0;
        }

        /// <summary>
        /// Subtracts the deadzone from the magnitude and keeps the sign: 5 degrees per second with
        /// a deadzone of 2 gives 3, and -1 gives 0.
        /// </summary>
        private static double ApplyGyroDeadzone(double degreesPerSecond, float deadzone)
        {
            var magnitude = Math.Abs(degreesPerSecond) - deadzone;
            return magnitude > 0 ? Math.CopySign(magnitude, degreesPerSecond) : 0;
        }

        /// <summary>
        /// Rescales the stick's radial magnitude past the deadzone to 0 to 1, applies the response
        /// curve, and keeps the direction; y is negated for screen coordinates.
        /// </summary>
        private static (double X, double Y) CalculateRightStickTarget(ControllerSnapshot snapshot, StickMouseMapping mapping)
        {
            if (!mapping.IsEnabled)
            {
                return (0, 0);
            }

            var inputX = snapshot.RightStickX;
            var inputY = snapshot.RightStickY;
            var magnitude = Math.Sqrt((inputX * inputX) + (inputY * inputY));
            if (magnitude <= mapping.Deadzone)
            {
                return (0, 0);
            }

            var scaledMagnitude = (Math.Min(1, magnitude) - mapping.Deadzone) / (1 - mapping.Deadzone);
            // Dividing by the raw magnitude turns the input into a unit direction. Example:
            // deadzone 0.1, magnitude 0.55 and curve 2 give a scaled 0.5, a response of 0.25, and
            // a vector of length 0.25.
            var responseMagnitude = Math.Pow(scaledMagnitude, mapping.ResponseCurve) / magnitude;
            return (inputX * responseMagnitude, -inputY * responseMagnitude);
        }

        /// <summary>
        /// Truncates toward zero and leaves the fraction: 2.7 gives 2 with 0.7 kept, and -1.4 gives
        /// -1 with -0.4 kept.
        /// </summary>
        private static int TakeWholeMouseUnits(ref double value)
        {
            var wholeUnits = (int)Math.Truncate(value);
            value -= wholeUnits;
            return wholeUnits;
        }

        private double GetRightStickMouseElapsedSeconds()
        {
            var now = Stopwatch.GetTimestamp();
            var lastTimestamp = _lastRightStickMouseTimestamp;
            _lastRightStickMouseTimestamp = now;
            // The first tick after a reset assumes one poll period instead of measuring from no
            // previous time.
            if (lastTimestamp == 0)
            {
                return PollPeriod.TotalSeconds;
            }

            return Math.Clamp((now - lastTimestamp) / (double)Stopwatch.Frequency, 0, 0.025);
        }

        /// <summary>
        /// Releases every output and clears all per-press state; callers also reset _lastSnapshot.
        /// Layer toggles, mappings and the hook's own sets are left as they are.
        /// </summary>
        private void ReleaseAllLocked()
        {
            // The output services release everything they hold; the counts are cleared to match.
            _keyboard.ReleaseAll();
            _mouse.ReleaseAll();
            _activeOutputs.Clear();
            _activeComboIds.Clear();
            _pendingSequenceReleases.Clear();
            foreach (var interpreter in _buttonGestureInterpreters.Values)
            {
                interpreter.Reset();
            }
            _isLeftTriggerActive = false;
            _isRightTriggerActive = false;
            _activeLeftStickDirections = StickDirections.None;
            _activeRightStickDirections = StickDirections.None;
            _smoothedRightStickX = 0;
            _smoothedRightStickY = 0;
            _rightStickMouseRemainderX = 0;
            _rightStickMouseRemainderY = 0;
            _lastRightStickMouseTimestamp = 0;
            _padOutputButtons = ControllerButtons.None;
            _padOutputAxes = PadAxis.None;
            ResetMouseStickLocked();
            _heldDesktopInputs.Clear();
            _pendingWheelReleases.Clear();
            _pendingSliceReleases.Clear();
            // Closing an open menu here fires no slice; it is only removed and observers are told.
            if (_radial is not null)
            {
                _radial = null;
                RaiseRadialChanged();
                // A mouse radial pinned the cursor; it is freed with the menu, except on Dispose,
                // which has already removed the hook.
                if (!_disposed)
                {
                    UpdateDesktopHookLocked();
                }
            }
            _gyroRemainderX = 0;
            _gyroRemainderY = 0;
            _lastGyroTimestamp = 0;
            _turbo.Clear();
            _toggledOutputs.Clear();
            _macroRuns.Clear();
            _heldButtonOutputs.Clear();
            // Sources holding a shortcut are latched, so their ongoing press cannot fire the
            // shortcut again after this reset.
            _latchedShortcutSources.UnionWith(_heldShortcutSources);
            _heldShortcutSources.Clear();
            _heldLayerIds.Clear();
            // With held layers gone, the active layer falls back to the toggled one, if any.
            UpdateActiveLayerLocked();
            // A neutral state goes to an active pad so no button or axis stays down on it.
            if (_virtualControllerType != VirtualControllerType.Off)
            {
                _virtualController?.Submit(VirtualPadState.Neutral);
            }
            StopRumbleLocked();
        }

        /// <summary>
        /// Drops combos with invalid parts or outputs, with both parts equal, or repeating an
        /// earlier pair in either order, and gives each kept combo a unique id.
        /// </summary>
        private static ComboMapping[] NormalizeComboMappings(IEnumerable<ComboMapping> comboMappings)
        {
            var normalized = new List<ComboMapping>();
            var combinations = new HashSet<string>();
            var ids = new HashSet<Guid>();
            foreach (var mapping in comboMappings)
            {
                // Desktop inputs take over their side of the combo.
                var candidate = mapping with
                {
                    FirstInput = mapping.FirstDesktop is null ? mapping.FirstInput : ControllerButtons.None,
                    SecondInput = mapping.SecondDesktop is null ? mapping.SecondInput : ControllerButtons.None,
                    FirstDesktop = mapping.FirstDesktop?.Canonical,
                    SecondDesktop = mapping.SecondDesktop?.Canonical
                };
                if (!IsValidComboPart(candidate.FirstInput, candidate.FirstDesktop)
                    || !IsValidComboPart(candidate.SecondInput, candidate.SecondDesktop)
                    || !IsValidActionOutput(candidate.Output))
                {
                    continue;
                }

                var firstKey = PartKey(candidate.FirstInput, candidate.FirstDesktop);
                var secondKey = PartKey(candidate.SecondInput, candidate.SecondDesktop);
                if (firstKey == secondKey)
                {
                    continue;
                }

                // Sorting the two part keys makes A+B and B+A both become Pad:A|Pad:B, so the
                // second is dropped as a duplicate.
                var canonical = string.CompareOrdinal(firstKey, secondKey) < 0
                    ? $"{firstKey}|{secondKey}"
                    : $"{secondKey}|{firstKey}";
                if (!combinations.Add(canonical))
                {
                    continue;
                }

                var id = candidate.Id == Guid.Empty || !ids.Add(candidate.Id)
                    ? Guid.NewGuid()
                    : candidate.Id;
                ids.Add(id);
                normalized.Add(candidate with { Id = id });
            }

            return normalized.ToArray();
        }

        private static bool IsValidComboPart(ControllerButtons button, DesktopInput? desktop)
        {
            return desktop.HasValue
                ? ComboMapping.IsValidDesktopPart(desktop.Value)
                : ControllerInputCatalog.IsMappableButton(button);
        }

        /// <summary>
        /// Builds a text key for one combo side, used only to compare and deduplicate sides.
        /// </summary>
        private static string PartKey(ControllerButtons button, DesktopInput? desktop)
        {
            return desktop is { } input
                ? $"{input.Kind}:{input.Key}:{input.Button}"
                : $"Pad:{button}";
        }

        /// <summary>
        /// Keeps one sequence per mappable button not used by a combo, with a defined key other
        /// than None; the hold is clamped to 20 to 2000 ms.
        /// </summary>
        private static KeySequenceMapping[] NormalizeKeySequenceMappings(
            IEnumerable<KeySequenceMapping> keySequenceMappings,
            IEnumerable<ComboMapping> comboMappings)
        {
            var comboInputs = comboMappings.Aggregate(ControllerButtons.None,
                (current, combo) => current | combo.FirstInput | combo.SecondInput);
            var normalized = new List<KeySequenceMapping>();
            var inputs = new HashSet<ControllerButtons>();
            var ids = new HashSet<Guid>();
            foreach (var mapping in keySequenceMappings)
            {
                if (!ControllerInputCatalog.IsMappableButton(mapping.Input)
                    || (comboInputs & mapping.Input) != 0
                    || mapping.Key == Key.None
                    || !Enum.IsDefined(mapping.Key)
                    || !inputs.Add(mapping.Input))
                {
                    continue;
                }

                var id = mapping.Id == Guid.Empty || !ids.Add(mapping.Id)
                    ? Guid.NewGuid()
                    : mapping.Id;
                ids.Add(id);
                normalized.Add(mapping with
                {
                    Id = id,
                    HoldDurationMilliseconds = Math.Clamp(mapping.HoldDurationMilliseconds, 20, 2000)
                });
            }

            return normalized.ToArray();
        }

        /// <summary>
        /// Keeps one gesture per mappable button not used by a combo or key sequence, with at least
        /// one valid action; timings are clamped to fixed ranges.
        /// </summary>
        private static ButtonGestureMapping[] NormalizeButtonGestureMappings(
            IEnumerable<ButtonGestureMapping> gestureMappings,
            IEnumerable<ComboMapping> comboMappings,
            IEnumerable<KeySequenceMapping> keySequenceMappings)
        {
            var reservedInputs = comboMappings.Aggregate(ControllerButtons.None,
                    (current, combo) => current | combo.FirstInput | combo.SecondInput)
                | keySequenceMappings.Aggregate(ControllerButtons.None,
                    (current, sequence) => current | sequence.Input);
            var normalized = new List<ButtonGestureMapping>();
            var inputs = new HashSet<ControllerButtons>();
            var ids = new HashSet<Guid>();
            foreach (var mapping in gestureMappings)
            {
                if (!ControllerInputCatalog.IsMappableButton(mapping.Input)
                    || (reservedInputs & mapping.Input) != 0
                    || !mapping.HasAnyAction
                    || !IsValidOptionalActionOutput(mapping.TapOutput)
                    || !IsValidOptionalActionOutput(mapping.HoldOutput)
                    || !IsValidOptionalActionOutput(mapping.DoubleTapOutput)
                    || !inputs.Add(mapping.Input))
                {
                    continue;
                }

                var id = mapping.Id == Guid.Empty || !ids.Add(mapping.Id)
                    ? Guid.NewGuid()
                    : mapping.Id;
                ids.Add(id);
                normalized.Add(mapping with
                {
                    Id = id,
                    HoldThresholdMilliseconds = Math.Clamp(mapping.HoldThresholdMilliseconds, 150, 2000),
                    DoubleTapWindowMilliseconds = Math.Clamp(mapping.DoubleTapWindowMilliseconds, 120, 800),
                    OutputDurationMilliseconds = Math.Clamp(mapping.OutputDurationMilliseconds, 20, 500)
                });
            }

            return normalized.ToArray();
        }

        private static bool IsValidOptionalActionOutput(MappingOutput output)
        {
            return output.Kind == MappingOutputKind.Disabled || IsValidActionOutput(output);
        }

        /// <summary>
        /// Action outputs allowed for combos and gestures: defined keyboard keys, mouse buttons,
        /// wheel notches and the profile and crosshair shortcuts. Pad outputs, macros and radial
        /// menus are rejected.
        /// </summary>
        private static bool IsValidActionOutput(MappingOutput output)
        {
            return output.Kind switch
            {
                MappingOutputKind.Keyboard => output.Key != Key.None && Enum.IsDefined(output.Key),
                MappingOutputKind.LeftMouseButton
                    or MappingOutputKind.RightMouseButton
                    or MappingOutputKind.MiddleMouseButton
                    or MappingOutputKind.XButton1
                    or MappingOutputKind.XButton2
                    or MappingOutputKind.NextProfile
                    or MappingOutputKind.PreviousProfile
                    or MappingOutputKind.ToggleCrosshair
                    or MappingOutputKind.WheelUp
                    or MappingOutputKind.WheelDown => true,
                _ => false
            };
        }

        /// <summary>
        /// Keeps at most MaxMacros macros with unique ids, default names cut to 40 characters, and
        /// at most MaxSteps defined, valid steps.
        /// </summary>
        private static Macro[] NormalizeMacros(IEnumerable<Macro> macros)
        {
            var normalized = new List<Macro>();
            var ids = new HashSet<Guid>();
            foreach (var macro in macros)
            {
                if (macro is null || normalized.Count >= Macro.MaxMacros)
                {
                    continue;
                }

                var id = macro.Id == Guid.Empty || !ids.Add(macro.Id) ? Guid.NewGuid() : macro.Id;
                ids.Add(id);
                var name = string.IsNullOrWhiteSpace(macro.Name) ? $"Macro {normalized.Count + 1}" : macro.Name.Trim();
                var steps = (macro.Steps ?? Array.Empty<MacroStep>())
                    .Where(step => Enum.IsDefined(step.Kind) && step.IsValid)
                    .Take(Macro.MaxSteps)
                    .ToArray();
                normalized.Add(new Macro(id, name.Length > 40 ? name[..40] : name, steps));
            }

            return normalized.ToArray();
        }

        /// <summary>
        /// Keeps at most MaxLayers layers, each on a mappable shift button no earlier layer uses; a
        /// button's later overrides win, and the layer's own shift button cannot be overridden.
        /// </summary>
        private static ShiftLayer[] NormalizeShiftLayers(IEnumerable<ShiftLayer> layers)
        {
            var normalized = new List<ShiftLayer>();
            var ids = new HashSet<Guid>();
            var shiftButtons = ControllerButtons.None;
            foreach (var layer in layers)
            {
                if (layer is null || normalized.Count >= ShiftLayer.MaxLayers
                    || !ControllerInputCatalog.IsMappableButton(layer.ShiftButton)
                    || (shiftButtons & layer.ShiftButton) != 0)
                {
                    continue;
                }

                shiftButtons |= layer.ShiftButton;
                var id = layer.Id == Guid.Empty || !ids.Add(layer.Id) ? Guid.NewGuid() : layer.Id;
                ids.Add(id);
                // Only overridable buttons survive, ordered as they appear on the controller.
                var buttons = (layer.Mappings ?? Array.Empty<ControllerMapping>())
                    .Where(mapping => ControllerInputCatalog.IsMappableButton(mapping.Input)
                        && mapping.Input != layer.ShiftButton
                        && Enum.IsDefined(mapping.Output.Kind)
                        && Enum.IsDefined(mapping.Output.Key)
                        && mapping.Output.IsValid)
                    .GroupBy(mapping => mapping.Input)
                    .Select(group => group.Last())
                    .OrderBy(mapping => ControllerInputCatalog.Buttons.ToList().IndexOf(mapping.Input))
                    .ToArray();
                var name = string.IsNullOrWhiteSpace(layer.Name) ? $"Layer {normalized.Count + 1}" : layer.Name.Trim();
                normalized.Add(new ShiftLayer(
                    id,
                    name.Length > 40 ? name[..40] : name,
                    layer.ShiftButton,
                    Enum.IsDefined(layer.Mode) ? layer.Mode : ShiftLayerMode.Hold,
                    buttons));
            }

            return normalized.ToArray();
        }

        /// <summary>
        /// State of the open radial menu: the source that opened it, the selected slice (-1 until
        /// one is picked) and the mouse selector's virtual pointer.
        /// </summary>
        private sealed class RadialOpen
        {
            public RadialOpen(object source, RadialMenu menu)
            {
                Source = source;
                Menu = menu;
                Selected = -1;
            }

            public object Source { get; }
            public RadialMenu Menu { get; }
            public int Selected { get; set; }
            public double MouseX { get; set; }
            public double MouseY { get; set; }
        }

        /// <summary>
        /// Value-equal binding source for a fired slice, so the delayed release finds the same
        /// turbo, toggle and count entries the start created.
        /// </summary>
        private sealed record RadialSliceSource(Guid MenuId, int Index);

        [Flags]
        private enum StickDirections
        {
            None = 0,
            Up = 1 << 0,
            Down = 1 << 1,
            Left = 1 << 2,
            Right = 1 << 3
        }

        /// <summary>Opposite parts a combo side pairs with, precomputed for the hook thread.</summary>
        private sealed record ComboPartners(ControllerButtons Buttons, DesktopInput[] Keys);

        /// <summary>
        /// One turbo cycle: whether the output is currently down and when it next flips.
        /// </summary>
        private sealed class TurboState
        {
            public TurboState(MappingOutput output)
            {
                Output = output;
            }

            public MappingOutput Output { get; }
            public bool IsDown { get; set; }
            public long NextTimestamp { get; set; }
        }

        /// <summary>
        /// One macro in progress: expanded steps, position, next due time and outputs it holds.
        /// HasWait is computed on the expanded steps, so taps and clicks count as waits.
        /// </summary>
        private sealed class MacroRun
        {
            public MacroRun(object source, MacroStep[] steps, bool loop)
            {
                Source = source;
                Steps = steps;
                Loop = loop;
                HasWait = steps.Any(step => step.Kind == MacroStepKind.Wait);
                Held = new List<MappingOutput>();
            }

            public object Source { get; }
            public MacroStep[] Steps { get; }
            public bool Loop { get; }
            public bool HasWait { get; }
            public int Index { get; set; }
            public long DueTimestamp { get; set; }
            public List<MappingOutput> Held { get; }
        }

        /// <summary>
        /// An output to release once the Stopwatch reaches DueTimestamp.
        /// </summary>
        private readonly record struct PendingSequenceRelease(MappingOutput Output, long DueTimestamp);
    }
}
