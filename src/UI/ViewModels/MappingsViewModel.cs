/*
 * Keeps the editing state for the mappings page and passes each change to an IInputMapper, which
 * is both where the state is read from and where edits are sent. The crosshair section caches the
 * mapper's settings: each setter changes one field, normalizes it, sends it only when it differs
 * from the cache, then raises every crosshair property. The constructor builds the choice lists
 * and commands, subscribes to the mapper's events, then loads each section in a fixed order.
 * Selecting a combo, key sequence or gesture copies its fields into editor fields. Changing a
 * library filter rebuilds the visible starter list only on a real change.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public sealed partial class MappingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The last crosshair settings known to match the mapper. Every crosshair getter reads from
    /// here, so it must be filled by InitializeCrosshair before the page binds.
    /// </summary>
    private CrosshairSettings _crosshair;
    private void InitializeCrosshair() => _crosshair = _mapper.GetCrosshair();

    /// <summary>
    /// Normalizes before comparing, so a value that normalizes to the cached settings sends nothing
    /// to the mapper and raises no events. The cache is updated before SetCrosshair and
    /// RaiseCrosshair, so any handler that reads a getter sees the new value.
    /// </summary>
    private void UpdateCrosshair(CrosshairSettings settings)
    {
        settings = settings.Normalized();
        if (settings == _crosshair)
            return;
        _crosshair = settings;
        _mapper.SetCrosshair(settings);
        RaiseCrosshair();
    }

    /// <summary>
    /// Pulls the mapper's current settings and raises notifications only when they differ from the
    /// cache. It never calls SetCrosshair, so it cannot echo a value back to the mapper.
    /// </summary>
    private void RefreshCrosshair()
    {
        var current = _mapper.GetCrosshair();
        if (current == _crosshair)
            return;
        _crosshair = current;
        RaiseCrosshair();
    }

    /// <summary>
    /// Raises every crosshair property, because one edit can change several of them. For example, a
    /// Style change also flips HasCrosshairStroke and HasCrosshairGap.
    /// </summary>
    private void RaiseCrosshair()
    {
        OnPropertyChanged(nameof(CrosshairSettings));
        OnPropertyChanged(nameof(CrosshairEnabled));
        OnPropertyChanged(nameof(CrosshairStyle));
        OnPropertyChanged(nameof(CrosshairColor));
        OnPropertyChanged(nameof(CrosshairSize));
        OnPropertyChanged(nameof(CrosshairThickness));
        OnPropertyChanged(nameof(CrosshairGap));
        OnPropertyChanged(nameof(CrosshairOpacityPercent));
        OnPropertyChanged(nameof(CrosshairOutline));
        OnPropertyChanged(nameof(CrosshairOffsetX));
        OnPropertyChanged(nameof(CrosshairOffsetY));
        OnPropertyChanged(nameof(HasCrosshairStroke));
        OnPropertyChanged(nameof(HasCrosshairGap));
    }

    /// <summary>
    /// The hex colour strings offered to the colour picker, filled in the constructor.
    /// </summary>
    public IReadOnlyList<string> CrosshairColors { get; }

    /// <summary>
    /// Exposes the cached settings as a whole for bindings that need every field at once.
    /// </summary>
    public CrosshairSettings CrosshairSettings => _crosshair;

    public bool CrosshairEnabled
    {
        get => _crosshair.IsEnabled;
        set
        {
            // Each setter below follows one pattern: change one field on a local settings value,
            // then let UpdateCrosshair decide whether anything is sent.
            var settings = _crosshair;
            settings.IsEnabled = value;
            UpdateCrosshair(settings);
        }
    }

    public CrosshairStyle CrosshairStyle
    {
        get => _crosshair.Style;
        set
        {
            var settings = _crosshair;
            settings.Style = value;
            UpdateCrosshair(settings);
        }
    }

    public string CrosshairColor
    {
        get => _crosshair.Color;
        set
        {
            // A null value leaves the settings untouched and raises nothing.
            if (value is null)
                return;
            var settings = _crosshair;
            settings.Color = value;
            UpdateCrosshair(settings);
        }
    }

    public double CrosshairSize
    {
        get => _crosshair.Size;
        set
        {
            var settings = _crosshair;
            // Sizes are rounded to whole numbers before being stored. Math.Round rounds halves to
            // even, so 2.5 becomes 2 and 3.5 becomes 4.
            settings.Size = (float)Math.Round(value);
            UpdateCrosshair(settings);
        }
    }

    public double CrosshairThickness
    {
        get => _crosshair.Thickness;
        set
        {
            var settings = _crosshair;
            settings.Thickness = (float)Math.Round(value);
            UpdateCrosshair(settings);
        }
    }

    public double CrosshairGap
    {
        get => _crosshair.Gap;
        set
        {
            var settings = _crosshair;
            settings.Gap = (float)Math.Round(value);
            UpdateCrosshair(settings);
        }
    }

    public double CrosshairOpacityPercent
    {
        // Opacity is stored as a fraction but shown as a whole percent. A stored 0.753 reads as
        // 75, and setting 42.6 stores 43 / 100 = 0.43.
        get => Math.Round(_crosshair.Opacity * 100.0);
        set
        {
            var settings = _crosshair;
            settings.Opacity = (float)(Math.Round(value) / 100.0);
            UpdateCrosshair(settings);
        }
    }

    public bool CrosshairOutline
    {
        get => _crosshair.Outline;
        set
        {
            var settings = _crosshair;
            settings.Outline = value;
            UpdateCrosshair(settings);
        }
    }

    public double CrosshairOffsetX
    {
        get => _crosshair.OffsetX;
        set
        {
            var settings = _crosshair;
            settings.OffsetX = (float)Math.Round(value);
            UpdateCrosshair(settings);
        }
    }

    public double CrosshairOffsetY
    {
        get => _crosshair.OffsetY;
        set
        {
            var settings = _crosshair;
            settings.OffsetY = (float)Math.Round(value);
            UpdateCrosshair(settings);
        }
    }

    /// <summary>
    /// Only the Dot style has no stroke, so every other style shows the stroke controls.
    /// </summary>
    public bool HasCrosshairStroke => _crosshair.Style != CrosshairStyle.Dot;

    /// <summary>
    /// The gap setting applies only to the Cross and CrossDot styles.
    /// </summary>
    public bool HasCrosshairGap =>
        _crosshair.Style is CrosshairStyle.Cross or CrosshairStyle.CrossDot;
    /// <summary>
    /// The mapper that all mapping state is read from and written to. The constructor subscribes to
    /// its EnabledChanged and MappingsChanged events.
    /// </summary>
    private readonly IInputMapper _mapper;
    private readonly ProfileStarterRecipeStore _profileStarterRecipeStore;
    private readonly ProfileStarterLibraryPreferencesStore _profileStarterLibraryPreferencesStore;
    private MappingItemViewModel? _selectedMapping;
    /// <summary>
    /// These plain lists are held alongside the observable Combos, KeySequences and ButtonGestures
    /// collections that the page binds to.
    /// </summary>
    private readonly List<ComboMapping> _comboMappings;
    private readonly List<KeySequenceMapping> _keySequenceMappings;
    private readonly List<ButtonGestureMapping> _buttonGestureMappings;
    private StickKeyboardMapping _leftStickKeyboardMapping;
    private StickMouseMapping _rightStickMouseMapping;
    private StickKeyboardMapping _rightStickKeyboardMapping;
    private TriggerMapping _leftTriggerMapping;
    private TriggerMapping _rightTriggerMapping;
    private ComboMapping? _selectedCombo;
    private KeySequenceMapping? _selectedKeySequence;
    private ButtonGestureMapping? _selectedButtonGesture;
    /// <summary>
    /// The id of the combo loaded into the editor, set when SelectedCombo is given a combo. The two
    /// ids below work the same way for key sequences and gestures.
    /// </summary>
    private Guid? _editingComboId;
    private Guid? _editingKeySequenceId;
    private Guid? _editingButtonGestureId;
    /// <summary>
    /// Each combo side keeps both a controller button and an optional desktop input. While the
    /// desktop field has a value, that side counts as a desktop input and its getter reports None.
    /// </summary>
    private ControllerButtons _comboFirstInput;
    private ControllerButtons _comboSecondInput;
    private ControllerMapper.Input.Desktop.DesktopInput? _comboFirstDesktop;
    private ControllerMapper.Input.Desktop.DesktopInput? _comboSecondDesktop;
    private MappingOutputKind _comboOutputKind;
    private Key _comboKey;
    private ControllerButtons _keySequenceInput;
    private Key _keySequenceKey;
    private int _keySequenceHoldDurationMilliseconds;
    private ControllerButtons _buttonGestureInput;
    private bool _gestureTapEnabled;
    private bool _gestureHoldEnabled;
    private bool _gestureDoubleTapEnabled;
    private Key _gestureTapKey;
    private Key _gestureHoldKey;
    private Key _gestureDoubleTapKey;
    private int _gestureHoldThresholdMilliseconds;
    private int _gestureDoubleTapWindowMilliseconds;
    private string _advancedStatusMessage;
    private string _simulationStatusMessage;
    private string _recommendationStatusMessage;
    private string _profileStarterStatusMessage;
    private string _profileStarterChangeSummary;
    private LeftStickPreset? _selectedLeftStickPreset;
    private RightStickPreset? _selectedRightStickPreset;
    private GameRecommendation? _selectedGameRecommendation;
    private ProfileStarterPreset? _selectedProfileStarter;
    private string _profileStarterEditorName;
    private string _profileStarterEditorDescription;
    private string _profileStarterEditorCategory;
    private string _profileStarterSearchText;
    private string _profileStarterCategoryFilter;
    private bool _profileStarterFavoritesOnly;
    private ProfileStarterSortOption _selectedProfileStarterSortOption;
    private LeftStickPreset? _profileStarterEditorLeftPreset;
    private RightStickPreset? _profileStarterEditorRightPreset;
    private bool _applyProfileStarterButtons;
    private bool _applyProfileStarterSticks;
    private bool _applyProfileStarterTriggers;
    /// <summary>
    /// Snapshots of applied starters. Its Count drives CanUndoProfileStarterApplication and
    /// ProfileStarterUndoCount, and Latest drives UndoProfileStarterDescription.
    /// </summary>
    private readonly ProfileStarterUndoHistory _profileStarterUndoHistory = new();
    private bool _isProfileStarterHistoryOperation;
    private bool _isApplyingLeftStickPreset;
    private bool _isApplyingRightStickPreset;
    private bool _isMapperEnabled;
    private bool _disposed;
    private GyroMapping _gyroMapping;
    /// <summary>
    /// Returns a key that combo capture must refuse. When it is null, that check in
    /// CaptureComboDesktop is skipped.
    /// </summary>
    private Func<Key>? _protectedKey;
    private string _keyboardMouseStatus = "";
    private bool _syncingKeyboardMouse;
    private EventHandler? _keyboardMouseLanguageChanged;
    private readonly List<ShiftLayer> _layers;
    private LayerTabViewModel? _selectedLayerTab;
    private Guid? _pendingLayerSelection;
    private string _layerStatusMessage = "";
    private readonly List<Macro> _macroList;
    private Macro? _selectedMacro;
    private MacroStepKind _newStepKind = MacroStepKind.KeyTap;
    private Key _newStepKey = Key.A;
    private ControllerMapper.Mouse.MouseButton _newStepMouse =
        ControllerMapper.Mouse.MouseButton.Left;
    private int _newStepMilliseconds = 50;
    private string _macroStatusMessage = "";
    private Guid? _pendingMacroSelection;
    private MouseStickMapping _mouseStickMapping;
    private System.Windows.Threading.DispatcherTimer? _mouseStickTimer;
    private string _mouseStickReadout = "";
    private readonly List<RadialMenu> _radialMenuList;
    private RadialMenuChoice? _selectedRadialMenu;
    private bool _syncingRadial;
    private EventHandler? _radialLanguageChanged;

    /// <summary>
    /// Builds the page from the mapper's current state. The order matters: the stick presets come
    /// before the stick refreshes and the stored recipes (both match presets by name or value), the
    /// built-in starters before the stored recipes (which are renamed on a clash), the rows before
    /// the layers (which load them), and the stored recipes before their favourite marks.
    /// </summary>
    public MappingsViewModel(IInputMapper mapper, ControllerVisualizerViewModel visualizer, VirtualControllerViewModel virtualPad)
    {
        _mapper = mapper;
        Visualizer = visualizer;
        VirtualPad = virtualPad;
        _profileStarterRecipeStore = new ProfileStarterRecipeStore();
        _profileStarterLibraryPreferencesStore = new ProfileStarterLibraryPreferencesStore();
        _comboMappings = new List<ComboMapping>();
        _keySequenceMappings = new List<KeySequenceMapping>();
        _buttonGestureMappings = new List<ButtonGestureMapping>();
        _layers = new List<ShiftLayer>();
        _macroList = new List<Macro>();
        _radialMenuList = new List<RadialMenu>();

        // One row for each catalog button, each starting as Disabled, with ApplyItem passed to
        // each row as its callback.
        Mappings = new ObservableCollection<MappingItemViewModel>(ControllerInputCatalog.Buttons.Select(button =>
            new MappingItemViewModel(new ControllerMapping(button, MappingOutput.Disabled), ApplyItem)));
        ProfileStarterPresets = new ObservableCollection<ProfileStarterPreset>
        {
            CreateFpsProfileStarter(),
            CreateActionProfileStarter(),
            CreateMinimalProfileStarter()
        };
        VisibleProfileStarterPresets = new ObservableCollection<ProfileStarterPreset>();
        ProfileStarterCategories = new ObservableCollection<string>();
        Combos = new ObservableCollection<ComboMapping>();
        KeySequences = new ObservableCollection<KeySequenceMapping>();
        ButtonGestures = new ObservableCollection<ButtonGestureMapping>();
        Diagnostics = new ObservableCollection<MappingDiagnostic>();
        ProfileStarterChangePreview = new ObservableCollection<ProfileStarterChangePreviewItem>();
        KeyboardMouseItems = new ObservableCollection<KeyboardMouseItemViewModel>();
        LayerTabs = new ObservableCollection<LayerTabViewModel>();
        Macros = new ObservableCollection<Macro>();
        SelectedMacroSteps = new ObservableCollection<MacroStepRow>();
        RadialMenus = new ObservableCollection<RadialMenuChoice>();
        RadialSlices = new ObservableCollection<RadialSliceViewModel>();

        // The lists the page offers. Triggers and advanced mappings take the kinds CreateOutput
        // builds; a combo must do something, so it has no Disabled.
        OutputKinds = MappingOutputKinds.ForButtons;
        // A kind is kept only when CreateOutput(kind, Key.A) gives back an output of that same
        // kind, so any kind that CreateOutput maps to another kind is left out.
        TriggerOutputKinds = MappingOutputKinds.ForButtons
            .Where(kind => CreateOutput(kind, Key.A).Kind == kind)
            .ToArray();
        AdvancedOutputKinds = TriggerOutputKinds.Where(kind => kind != MappingOutputKind.Disabled).ToArray();
        LeftStickPresets =
        [
            new LeftStickPreset("WASD Classic", "W, A, S and D, with a light dead zone.", 0.35f, Key.W, Key.S, Key.A, Key.D)
        ];
        RightStickPresets =
        [
            new RightStickPreset("FPS", "Fast, steady aim for shooters.", 1800f, 1200f, 0.12f, 0.2f, 1.6f),
            new RightStickPreset("Balanced", "An even camera for most games.", 1200f, 900f, 0.15f, 0.25f, 1f)
        ];
        GameRecommendations =
        [
            new GameRecommendation("Shooter", "WASD Classic", "FPS"),
            new GameRecommendation("Adventure", "WASD Classic", "Balanced")
        ];
        // One sort option for each enum value, in declaration order. Index 0 becomes the default
        // below, so the enum must have at least one value.
        ProfileStarterSortOptions = Enum.GetValues<ProfileStarterSortMode>()
            .Select(mode => new ProfileStarterSortOption(mode))
            .ToArray();
        CrosshairColors = ["#00FF00", "#FF3B30", "#00E5FF", "#FFEB3B", "#FF00FF", "#FFFFFF"];
        // None is prepended as the first choice. Picking it switches that combo side to desktop
        // input; see ComboFirstInput.
        ComboSideChoices = ControllerInputCatalog.Buttons.Prepend(ControllerButtons.None)
            .Select(button => new ComboSideChoice(button))
            .ToArray();
        MacroStepKinds = Enum.GetValues<MacroStepKind>();
        MacroMouseButtons = Enum.GetValues<ControllerMapper.Mouse.MouseButton>();

        // The idle status texts are looked up once, in the language active at construction.
        _advancedStatusMessage = Localization.Localizer.T("Vm.Adv.Idle");
        _simulationStatusMessage = Localization.Localizer.T("Vm.Sim.Idle");
        _recommendationStatusMessage = Localization.Localizer.T("Vm.Rec.Idle");
        _profileStarterStatusMessage = Localization.Localizer.T("Vm.Starter.Idle");
        _profileStarterChangeSummary = string.Empty;
        _profileStarterEditorName = string.Empty;
        _profileStarterEditorDescription = string.Empty;
        _profileStarterEditorCategory = ProfileStarterPreset.CustomCategory;
        _profileStarterSearchText = string.Empty;
        _profileStarterCategoryFilter = ProfileStarterLibraryFilter.AllCategories;
        _selectedProfileStarterSortOption = ProfileStarterSortOptions[0];
        _applyProfileStarterButtons = true;
        _applyProfileStarterSticks = true;
        _applyProfileStarterTriggers = true;
        // Caches the mapper's enabled state at construction.
        _isMapperEnabled = mapper.IsEnabled;

        NewComboCommand = new RelayCommand(PrepareNewCombo);
        SaveComboCommand = new RelayCommand(SaveCombo);
        DeleteComboCommand = new RelayCommand(DeleteSelectedCombo);
        NewKeySequenceCommand = new RelayCommand(PrepareNewKeySequence);
        SaveKeySequenceCommand = new RelayCommand(SaveKeySequence);
        DeleteKeySequenceCommand = new RelayCommand(DeleteSelectedKeySequence);
        NewButtonGestureCommand = new RelayCommand(PrepareNewButtonGesture);
        SaveButtonGestureCommand = new RelayCommand(SaveButtonGesture);
        DeleteButtonGestureCommand = new RelayCommand(DeleteSelectedButtonGesture);
        SimulateSelectedMappingCommand = new RelayCommand(SimulateSelectedMapping);
        RepairReservedMappingsCommand = new RelayCommand(RepairReservedMappings);
        CopyDiagnosticsCommand = new RelayCommand(CopyDiagnostics);
        ExportDiagnosticsCommand = new RelayCommand(ExportDiagnostics);
        ApplyGameRecommendationCommand = new RelayCommand(ApplyGameRecommendation);
        ApplyProfileStarterCommand = new RelayCommand(ApplyProfileStarter);
        UndoProfileStarterApplicationCommand = new RelayCommand(UndoProfileStarterApplication);
        ImportProfileStarterCommand = new RelayCommand(ImportProfileStarter);
        ExportProfileStarterCommand = new RelayCommand(ExportProfileStarter);
        DuplicateProfileStarterCommand = new RelayCommand(DuplicateProfileStarter);
        SaveProfileStarterEditsCommand = new RelayCommand(SaveProfileStarterEdits);
        CaptureCurrentProfileStarterCommand = new RelayCommand(CaptureCurrentProfileStarter);
        DeleteProfileStarterCommand = new RelayCommand(DeleteProfileStarter);
        ClearProfileStarterFilterCommand = new RelayCommand(ClearProfileStarterFilter);
        ToggleProfileStarterFavoriteCommand = new RelayCommand(ToggleProfileStarterFavorite);

        // Subscribing keeps this instance reachable from the mapper for as long as the handlers
        // stay attached. The events are hooked before the initial loads below.
        _mapper.EnabledChanged += OnEnabledChanged;
        _mapper.MappingsChanged += OnMappingsChanged;
        // Fills the crosshair cache before anything can read the crosshair getters.
        InitializeCrosshair();
        RefreshLeftStickKeyboardMapping();
        RefreshRightStickMouseMapping();
        RefreshRightStickKeyboardMapping();
        RefreshTriggerMappings();
        RefreshGyroMapping();
        InitializeKeyboardMouse();
        InitializeLayers();
        InitializeMacros();
        InitializeMouseStick();
        InitializeRadial();
        RefreshAdvancedMappings();
        RefreshDiagnostics();
        LoadPersistedProfileStarters();
        LoadProfileStarterLibraryPreferences();
        // refreshCategories is true here so the category list is built after both built-in and
        // stored starters are present.
        RefreshProfileStarterLibrary(refreshCategories: true);
    }

    public ObservableCollection<MappingItemViewModel> Mappings { get; }
    public ControllerVisualizerViewModel Visualizer { get; }
    public VirtualControllerViewModel VirtualPad { get; }

    public IReadOnlyList<MappingOutputKind> OutputKinds { get; private set; }
    public IReadOnlyList<MappingOutputKind> TriggerOutputKinds { get; private set; }
    public IReadOnlyList<MappingOutputKind> AdvancedOutputKinds { get; private set; }
    public IReadOnlyList<RightStickPreset> RightStickPresets { get; private set; }
    public IReadOnlyList<LeftStickPreset> LeftStickPresets { get; private set; }
    public IReadOnlyList<GameRecommendation> GameRecommendations { get; private set; }
    public ObservableCollection<ProfileStarterPreset> ProfileStarterPresets { get; }
    public ObservableCollection<ProfileStarterPreset> VisibleProfileStarterPresets { get; }
    public ObservableCollection<string> ProfileStarterCategories { get; }
    public IReadOnlyList<ProfileStarterSortOption> ProfileStarterSortOptions { get; private set; }
    /// <summary>
    /// Read from the static catalog on every access rather than stored.
    /// </summary>
    public IReadOnlyList<ControllerInputChoice> InputChoices => ControllerInputCatalog.Choices;
    public ObservableCollection<ComboMapping> Combos { get; }
    public ObservableCollection<KeySequenceMapping> KeySequences { get; }
    public ObservableCollection<ButtonGestureMapping> ButtonGestures { get; }
    public ObservableCollection<MappingDiagnostic> Diagnostics { get; }
    public ObservableCollection<ProfileStarterChangePreviewItem> ProfileStarterChangePreview { get; }
    /// <summary>
    /// The singular text is used only for exactly one check. Zero and two or more both use the Many
    /// form with the count, for example 0 or 3.
    /// </summary>
    public string DiagnosticSummary =>
        Diagnostics.Count == 1
            ? Localization.Localizer.T("Vm.Checks.One")
            : Localization.Localizer.F("Vm.Checks.Many", Diagnostics.Count);
    /// <summary>
    /// True when at least one diagnostic can be repaired, and false when the list is empty.
    /// </summary>
    public bool HasRepairableDiagnostics => Diagnostics.Any(diagnostic => diagnostic.CanRepair);

    public MappingItemViewModel? SelectedMapping
    {
        get => _selectedMapping;
        set
        {
            // The dependent properties are raised only when the selection really changed.
            if (SetProperty(ref _selectedMapping, value))
            {
                OnPropertyChanged(nameof(SelectedInput));
                OnPropertyChanged(nameof(HasSelectedMapping));
            }
        }
    }

    /// <summary>
    /// Reports None when no row is selected.
    /// </summary>
    public ControllerButtons SelectedInput => SelectedMapping?.Input ?? ControllerButtons.None;
    public bool HasSelectedMapping => SelectedMapping is not null;

    public string SimulationStatusMessage
    {
        get => _simulationStatusMessage;
        private set => SetProperty(ref _simulationStatusMessage, value);
    }

    public string RecommendationStatusMessage
    {
        get => _recommendationStatusMessage;
        private set => SetProperty(ref _recommendationStatusMessage, value);
    }

    public string ProfileStarterStatusMessage
    {
        get => _profileStarterStatusMessage;
        private set => SetProperty(ref _profileStarterStatusMessage, value);
    }

    public string ProfileStarterChangeSummary
    {
        get => _profileStarterChangeSummary;
        private set => SetProperty(ref _profileStarterChangeSummary, value);
    }

    public GameRecommendation? SelectedGameRecommendation
    {
        get => _selectedGameRecommendation;
        set
        {
            if (SetProperty(ref _selectedGameRecommendation, value))
            {
                OnPropertyChanged(nameof(SelectedGameRecommendationDescription));
            }
        }
    }

    /// <summary>
    /// Falls back to a hint text when no recommendation is selected.
    /// </summary>
    public string SelectedGameRecommendationDescription =>
        _selectedGameRecommendation?.Description
        ?? Localization.Localizer.T("Map.Rec.Quick.PickHint");

    public string SelectedProfileStarterDescription =>
        _selectedProfileStarter?.DisplayDescription
        ?? Localization.Localizer.T("Map.Rec.PickHint");

    public ProfileStarterPreset? SelectedProfileStarter
    {
        get => _selectedProfileStarter;
        set
        {
            // On a real change, the editor is loaded before the change preview is rebuilt. The
            // flags that depend on the selection are raised afterwards.
            if (SetProperty(ref _selectedProfileStarter, value))
            {
                LoadSelectedProfileStarterIntoEditor();
                RefreshProfileStarterChangePreview();
                OnPropertyChanged(nameof(SelectedProfileStarterDescription));
                OnPropertyChanged(nameof(CanEditSelectedProfileStarter));
                OnPropertyChanged(nameof(CanToggleProfileStarterFavorite));
                OnPropertyChanged(nameof(ProfileStarterFavoriteLabel));
            }
        }
    }

    /// <summary>
    /// The editor fields are plain setters with no side effects, so typing here does not change the
    /// selected preset.
    /// </summary>
    public string ProfileStarterEditorName
    {
        get => _profileStarterEditorName;
        set => SetProperty(ref _profileStarterEditorName, value);
    }

    public string ProfileStarterEditorDescription
    {
        get => _profileStarterEditorDescription;
        set => SetProperty(ref _profileStarterEditorDescription, value);
    }

    public string ProfileStarterEditorCategory
    {
        get => _profileStarterEditorCategory;
        set => SetProperty(ref _profileStarterEditorCategory, value);
    }

    public string ProfileStarterSearchText
    {
        get => _profileStarterSearchText;
        set
        {
            if (SetProperty(ref _profileStarterSearchText, value))
            {
                RefreshProfileStarterLibrary();
            }
        }
    }

    public string ProfileStarterCategoryFilter
    {
        get => _profileStarterCategoryFilter;
        set
        {
            // A null, empty or whitespace value such as "  " is stored as AllCategories, so the
            // filter always holds a usable category.
            var normalized = string.IsNullOrWhiteSpace(value)
                ? ProfileStarterLibraryFilter.AllCategories
                : value;
            // The library is refreshed only on a real change. The same applies to search,
            // favourites and sort.
            if (SetProperty(ref _profileStarterCategoryFilter, normalized))
            {
                RefreshProfileStarterLibrary();
            }
        }
    }

    /// <summary>
    /// Compares the number of visible starters with the number in the whole library.
    /// </summary>
    public string ProfileStarterFilterSummary =>
        Localization.Localizer.F("Recipe.FilterSummary", VisibleProfileStarterPresets.Count, ProfileStarterPresets.Count);

    public bool ProfileStarterFavoritesOnly
    {
        get => _profileStarterFavoritesOnly;
        set
        {
            if (SetProperty(ref _profileStarterFavoritesOnly, value))
            {
                RefreshProfileStarterLibrary();
            }
        }
    }

    public ProfileStarterSortOption SelectedProfileStarterSortOption
    {
        get => _selectedProfileStarterSortOption;
        set
        {
            if (SetProperty(ref _selectedProfileStarterSortOption, value))
            {
                RefreshProfileStarterLibrary();
            }
        }
    }

    public bool CanToggleProfileStarterFavorite => _selectedProfileStarter is not null;

    /// <summary>
    /// Comparing with == true also covers the case where no starter is selected.
    /// </summary>
    public string ProfileStarterFavoriteLabel =>
        _selectedProfileStarter?.IsFavorite == true
            ? Localization.Localizer.T("Recipe.Favorited")
            : Localization.Localizer.T("Recipe.Favorite");

    public LeftStickPreset? ProfileStarterEditorLeftPreset
    {
        get => _profileStarterEditorLeftPreset;
        set => SetProperty(ref _profileStarterEditorLeftPreset, value);
    }

    public RightStickPreset? ProfileStarterEditorRightPreset
    {
        get => _profileStarterEditorRightPreset;
        set => SetProperty(ref _profileStarterEditorRightPreset, value);
    }

    /// <summary>
    /// The property pattern is false both when nothing is selected and when the starter is built
    /// in.
    /// </summary>
    public bool CanEditSelectedProfileStarter =>
        _selectedProfileStarter is { IsBuiltIn: false };

    public bool ApplyProfileStarterButtons
    {
        get => _applyProfileStarterButtons;
        set
        {
            // Each of the three category toggles rebuilds the preview and refreshes
            // HasProfileStarterCategorySelected, since the preview shows only the categories that
            // are switched on.
            if (SetProperty(ref _applyProfileStarterButtons, value))
            {
                RefreshProfileStarterChangePreview();
                OnPropertyChanged(nameof(HasProfileStarterCategorySelected));
            }
        }
    }

    public bool ApplyProfileStarterSticks
    {
        get => _applyProfileStarterSticks;
        set
        {
            if (SetProperty(ref _applyProfileStarterSticks, value))
            {
                RefreshProfileStarterChangePreview();
                OnPropertyChanged(nameof(HasProfileStarterCategorySelected));
            }
        }
    }

    public bool ApplyProfileStarterTriggers
    {
        get => _applyProfileStarterTriggers;
        set
        {
            if (SetProperty(ref _applyProfileStarterTriggers, value))
            {
                RefreshProfileStarterChangePreview();
                OnPropertyChanged(nameof(HasProfileStarterCategorySelected));
            }
        }
    }

    /// <summary>
    /// False only when all three categories are switched off.
    /// </summary>
    public bool HasProfileStarterCategorySelected =>
        ApplyProfileStarterButtons || ApplyProfileStarterSticks || ApplyProfileStarterTriggers;
    public bool CanUndoProfileStarterApplication => _profileStarterUndoHistory.Count > 0;

    public int ProfileStarterUndoCount => _profileStarterUndoHistory.Count;

    /// <summary>
    /// Describes the latest snapshot. The "t" format writes its creation time as a short time in
    /// the current culture.
    /// </summary>
    public string UndoProfileStarterDescription =>
        _profileStarterUndoHistory.Latest is { } snapshot
            ? Localization.Localizer.F("Vm.Undo.Next", snapshot.RecipeName, snapshot.CategoriesDisplay,
                snapshot.CreatedAt.ToString("t"), ProfileStarterUndoCount)
            : Localization.Localizer.T("Vm.Undo.Empty");

    public ComboMapping? SelectedCombo
    {
        get => _selectedCombo;
        set
        {
            // Returning on an unchanged value means that reselecting the same combo keeps any
            // unsaved editor edits. Setting the selection to null leaves the editor fields and
            // _editingComboId as they were.
            if (!SetProperty(ref _selectedCombo, value))
                return;

            if (value is { } combo)
            {
                _editingComboId = combo.Id;
                _comboFirstInput = combo.FirstInput;
                _comboSecondInput = combo.SecondInput;
                _comboFirstDesktop = combo.FirstDesktop;
                _comboSecondDesktop = combo.SecondDesktop;
                _comboOutputKind = combo.Output.Kind;
                // A stored Key.None is replaced with F1 so that the key picker always shows a key.
                // For example, a combo whose output has no key loads F1 into the editor.
                _comboKey = combo.Output.Key == Key.None ? Key.F1 : combo.Output.Key;
                // The backing fields are set directly, bypassing their setters, so a single notify
                // call refreshes every editor property at once.
                NotifyComboEditorPropertiesChanged();
            }
        }
    }

    public KeySequenceMapping? SelectedKeySequence
    {
        get => _selectedKeySequence;
        set
        {
            if (!SetProperty(ref _selectedKeySequence, value))
                return;

            // As with combos, a null selection leaves the key sequence editor and its id as they
            // were.
            if (value is { } sequence)
            {
                _editingKeySequenceId = sequence.Id;
                _keySequenceInput = sequence.Input;
                _keySequenceKey = sequence.Key;
                _keySequenceHoldDurationMilliseconds = sequence.HoldDurationMilliseconds;
                NotifyKeySequenceEditorPropertiesChanged();
            }
        }
    }

    public ButtonGestureMapping? SelectedButtonGesture
    {
        get => _selectedButtonGesture;
        set
        {
            if (!SetProperty(ref _selectedButtonGesture, value))
                return;

            if (value is { } gesture)
            {
                _editingButtonGestureId = gesture.Id;
                _buttonGestureInput = gesture.Input;
                // Each gesture slot counts as enabled when its output kind is not Disabled, so a
                // disabled slot still loads a key for the editor.
                _gestureTapEnabled = gesture.TapOutput.Kind != MappingOutputKind.Disabled;
                _gestureHoldEnabled = gesture.HoldOutput.Kind != MappingOutputKind.Disabled;
                _gestureDoubleTapEnabled = gesture.DoubleTapOutput.Kind != MappingOutputKind.Disabled;
                _gestureTapKey = KeyForKeyboardOutput(gesture.TapOutput);
                _gestureHoldKey = KeyForKeyboardOutput(gesture.HoldOutput);
                _gestureDoubleTapKey = KeyForKeyboardOutput(gesture.DoubleTapOutput);
                _gestureHoldThresholdMilliseconds = gesture.HoldThresholdMilliseconds;
                _gestureDoubleTapWindowMilliseconds = gesture.DoubleTapWindowMilliseconds;
                NotifyButtonGestureEditorPropertiesChanged();
            }
        }
    }

    public ControllerButtons ComboFirstInput
    {
        // Reports None while the side holds a desktop input, so the picker shows the None entry
        // that stands for desktop mode.
        get => _comboFirstDesktop.HasValue ? ControllerButtons.None : _comboFirstInput;
        set
        {
            // Picking None switches the side to desktop mode with a default DesktopInput, but
            // keeps any desktop input already captured. Picking a button clears the desktop input,
            // and the button stored earlier is overwritten.
            if (value == ControllerButtons.None)
            {
                if (!_comboFirstDesktop.HasValue)
                    _comboFirstDesktop = default(DesktopInput);
            }
            else
            {
                _comboFirstInput = value;
                _comboFirstDesktop = null;
            }

            // Notifications are raised even when nothing changed, because setting the value can
            // flip the side between the two modes.
            NotifyComboSidesChanged();
        }
    }

    public ControllerButtons ComboSecondInput
    {
        get => _comboSecondDesktop.HasValue ? ControllerButtons.None : _comboSecondInput;
        set
        {
            // Mirrors the first side exactly, working on the second side's fields.
            if (value == ControllerButtons.None)
            {
                if (!_comboSecondDesktop.HasValue)
                    _comboSecondDesktop = default(DesktopInput);
            }
            else
            {
                _comboSecondInput = value;
                _comboSecondDesktop = null;
            }

            NotifyComboSidesChanged();
        }
    }

    public bool IsComboFirstDesktop => _comboFirstDesktop.HasValue;

    public bool IsComboSecondDesktop => _comboSecondDesktop.HasValue;

    public string ComboFirstDesktopDisplay => DesktopPartDisplay(_comboFirstDesktop);

    public string ComboSecondDesktopDisplay => DesktopPartDisplay(_comboSecondDesktop);

    public IReadOnlyList<ComboSideChoice> ComboSideChoices { get; }

    /// <summary>
    /// Captures a key or mouse input for one combo side. The checks run in order: wheel input is
    /// refused, then the protected hotkey, then anything ComboMapping.IsValidDesktopPart rejects. A
    /// refused input leaves the side unchanged and writes a status message. An accepted input is
    /// stored in its Canonical form.
    /// </summary>
    public void CaptureComboDesktop(bool first, DesktopInput input)
    {
        if (input.IsWheel)
        {
            AdvancedStatusMessage = Localization.Localizer.T("Vm.Adv.ComboNoWheel");
            return;
        }

        // The protected key is compared only for key inputs, so mouse buttons skip this check.
        if (input.Kind == DesktopInputKind.Key && _protectedKey?.Invoke() is { } protectedKey && protectedKey == input.Key)
        {
            AdvancedStatusMessage =
                Localization.Localizer.F("Km.Status.Hotkey", input.DisplayName);
            return;
        }

        if (!ComboMapping.IsValidDesktopPart(input))
        {
            AdvancedStatusMessage =
                Localization.Localizer.T("Km.Status.LeftClick");
            return;
        }

        if (first)
            _comboFirstDesktop = input.Canonical;
        else
            _comboSecondDesktop = input.Canonical;
        NotifyComboSidesChanged();
    }

    /// <summary>
    /// Shows the input's name only when it has a value and IsValid is true. Null or invalid inputs
    /// show a localized prompt to press a key.
    /// </summary>
    private static string DesktopPartDisplay(DesktopInput? input)
        => input is { } value && value.IsValid
            ? value.DisplayName
            : Localization.Localizer.T("Combo.PressKey");

    /// <summary>
    /// All six side properties are raised together, because both the setters and the capture can
    /// switch a side between button and desktop input.
    /// </summary>
    private void NotifyComboSidesChanged()
    {
        OnPropertyChanged(nameof(ComboFirstInput));
        OnPropertyChanged(nameof(ComboSecondInput));
        OnPropertyChanged(nameof(IsComboFirstDesktop));
        OnPropertyChanged(nameof(IsComboSecondDesktop));
        OnPropertyChanged(nameof(ComboFirstDesktopDisplay));
        OnPropertyChanged(nameof(ComboSecondDesktopDisplay));
    }

    public MappingOutputKind ComboOutputKind
    {
        get => _comboOutputKind;
        set
        {
            // Raising IsComboKeyboard and ComboKeyDisplay lets the key picker show or hide as the
            // output kind changes.
            if (SetProperty(ref _comboOutputKind, value))
            {
                OnPropertyChanged(nameof(IsComboKeyboard));
                OnPropertyChanged(nameof(ComboKeyDisplay));
            }
        }
    }

    public Key ComboKey
    {
        get => _comboKey;
        set
        {
            if (SetProperty(ref _comboKey, value))
            {
                OnPropertyChanged(nameof(ComboKeyDisplay));
            }
        }
    }

    public bool IsComboKeyboard => ComboOutputKind == MappingOutputKind.Keyboard;
    /// <summary>
    /// Formats the key with DisplayKey. The key sequence display below uses the same method.
    /// </summary>
    public string ComboKeyDisplay => DisplayKey(ComboKey);

    public ControllerButtons KeySequenceInput
    {
        get => _keySequenceInput;
        set => SetProperty(ref _keySequenceInput, value);
    }

    public Key KeySequenceKey
    {
        get => _keySequenceKey;
        set
        {
            if (SetProperty(ref _keySequenceKey, value))
            {
                OnPropertyChanged(nameof(KeySequenceKeyDisplay));
            }
        }
    }

    public double KeySequenceHoldDurationMilliseconds
    {
        get => _keySequenceHoldDurationMilliseconds;
        set
        {
            // The value is rounded, clamped to the range 20 to 2000, then cast. For example, 15
            // becomes 20, 123.6 becomes 124, and 2500 becomes 2000.
            var clamped = (int)Math.Clamp(Math.Round(value), 20, 2000);
            // The display is refreshed only when the clamped value changes. Typing 2500 while the
            // value is already 2000 raises nothing.
            if (SetProperty(ref _keySequenceHoldDurationMilliseconds, clamped))
            {
                OnPropertyChanged(nameof(KeySequenceHoldDurationDisplay));
            }
        }
    }

    public string KeySequenceKeyDisplay => DisplayKey(KeySequenceKey);

    /// <summary>
    /// Reads the stored whole-millisecond value, so it always shows the clamped number, for example
    /// "124 ms".
    /// </summary>
    public string KeySequenceHoldDurationDisplay =>
        $"{_keySequenceHoldDurationMilliseconds} ms";
}
