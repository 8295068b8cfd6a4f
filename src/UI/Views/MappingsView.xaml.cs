using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ControllerMapper.UI.ViewModels;
using ControllerMapper.Mapping;
using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Localization;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace ControllerMapper.UI.Views;

public partial class MappingsView : System.Windows.Controls.UserControl
{
    // The editor lives in three places: a dark callout pointing at a controller
    // input, the trigger editor, and a modal keyboard sheet.
    private enum KeyboardTarget { Mapping, LeftTrigger, RightTrigger }

    // The slide-in drawers: one per settings page. Opening one keeps the
    // controller in view instead of diving into a huge scrolling panel.
    // Adding a page = one row here + one rail button with its Tag + one drawer
    // panel (x:Name = <Tag>Section).
    private readonly Dictionary<string, (StackPanel Panel, string TitleKey, string SubtitleKey, System.Windows.Controls.Primitives.ToggleButton Button)> _sections;

    private const double CalloutGap = 18d;
    private const double EdgeMargin = 10d;

    private MappingsViewModel? _subscribedViewModel;
    private string? _openSection;
    private bool _calloutUpdateQueued;
    private TriggerSide _selectedTrigger = TriggerSide.None;
    private KeyboardTarget _keyboardTarget;
    private MappingItemViewModel? _keyboardMapping;
    private bool _isSyncingFaceToggle;

    public MappingsView()
    {
        InitializeComponent();
        // The view is the keyboard-shortcut surface (Esc closes what is open).
        // A UserControl isn't focusable by default, so without this its KeyDown
        // handler would never receive keystrokes.
        Focusable = true;
        // A focused UserControl draws the default dotted rectangle around its
        // whole surface. The callout has its own styled edge, so drop the default.
        FocusVisualStyle = null;

        // Each key must match a rail button's Tag. The TitleKey and SubtitleKey values are
        // localization keys, resolved in OpenDrawer and again on a language change.
        _sections = new()
        {
            ["LeftStick"]     = (LeftStickSection,     "Map.Drawer.LeftStick.Title",     "Map.Drawer.LeftStick.Subtitle",     RailLeftStick),
            ["RightStick"]    = (RightStickSection,    "Map.Drawer.RightStick.Title",    "Map.RightStick.WhatItDoes.Hint",    RailRightStick),
            ["KeyboardMouse"] = (KeyboardMouseSection, "Km.Drawer.Title",                "Km.Drawer.Subtitle",                RailKeyboardMouse),
            ["Overlay"]       = (OverlaySection,       "Overlay.Drawer.Title",           "Overlay.Drawer.Subtitle",           RailOverlay),
            ["Advanced"]      = (AdvancedSection,      "Map.Drawer.Advanced.Title",      "Map.Drawer.Advanced.Subtitle",      RailAdvanced),
            ["Recipes"]       = (RecipesSection,       "Map.Drawer.Recipes.Title",       "Map.Drawer.Recipes.Subtitle",       RailRecipes),
            ["Virtual"]       = (VirtualSection,       "Map.Drawer.Virtual.Title",       "Map.Drawer.Virtual.Subtitle",       RailVirtual),
            ["Checks"]        = (ChecksSection,        "Map.Drawer.Checks.Title",        "Map.Drawer.Checks.Subtitle",        RailChecks),
        };
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // This is called from the constructor so the rail starts with the Buttons entry checked.
        RefreshRail();
    }

    private MappingsViewModel? ViewModel => DataContext as MappingsViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the view is re-added to the tree. The reference check stops a
        // second set of subscriptions to the same view model.
        if (ViewModel is not { } viewModel || ReferenceEquals(_subscribedViewModel, viewModel))
            return;

        _subscribedViewModel = viewModel;
        viewModel.Visualizer.ButtonPressed += OnPhysicalControllerButtonPressed;
        viewModel.Visualizer.TriggerPulled += OnPhysicalTriggerPulled;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        viewModel.Mappings.CollectionChanged += OnMappingsCollectionChanged;
        foreach (var mapping in viewModel.Mappings)
            mapping.PropertyChanged += OnMappingPropertyChanged;
        Localizer.LanguageChanged += OnLanguageChanged;

        RefreshAssignments();
        QueueCalloutUpdate();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The drawer title and subtitle are set in code by OpenDrawer, so a
        // language change has to repeat those two writes.
        if (_openSection != null && _sections.TryGetValue(_openSection, out var section))
        {
            DrawerTitle.Text = Localizer.T(section.TitleKey);
            DrawerSubtitle.Text = Localizer.T(section.SubtitleKey);
        }

        RefreshAssignments();
        QueueCalloutUpdate();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The language event is removed before the early return, so it is dropped even when no
        // view model was ever subscribed. Localizer is a static type, and a handler left on its
        // event would keep this view reachable.
        Localizer.LanguageChanged -= OnLanguageChanged;

        if (_subscribedViewModel is not { } viewModel)
            return;

        viewModel.Visualizer.ButtonPressed -= OnPhysicalControllerButtonPressed;
        viewModel.Visualizer.TriggerPulled -= OnPhysicalTriggerPulled;
        viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        viewModel.Mappings.CollectionChanged -= OnMappingsCollectionChanged;
        foreach (var mapping in viewModel.Mappings)
            mapping.PropertyChanged -= OnMappingPropertyChanged;
        // Clearing the field lets the next Loaded subscribe again, even to the same view model.
        _subscribedViewModel = null;
    }

    private void OnVisualizerInputSelected(object sender, ControllerInputSelectedEventArgs e)
    {
        // Clicking the diagram is a direct manipulation gesture, so grab keyboard
        // focus too: the Esc shortcut then works straight away.
        Focus();
        SelectMapping(e.Input);
    }

    private void OnVisualizerTriggerSelected(object sender, bool isLeft)
    {
        Focus();
        SelectTrigger(isLeft);
    }

    private void OnPhysicalControllerButtonPressed(object? sender, ControllerButtonPressedEventArgs e) =>
        SelectMapping(e.Button);

    private void OnPhysicalTriggerPulled(object? sender, bool isLeft) =>
        SelectTrigger(isLeft);

    private void SelectMapping(ControllerButtons input)
    {
        if (ViewModel is not { } viewModel) return;
        // A face selection supersedes a trigger selection
        SetSelectedTrigger(TriggerSide.None);
        // Only a shoulder button has something to show on the back, so any other
        // face button brings the diagram back to the front rather than asking the
        // user to remember which button faces which way.
        if (Visualizer.IsBackView && (input & ControllerVisualizerView.RearInputs) == 0)
            SetBackView(false);
        // If no mapping exists for the input, this leaves SelectedMapping null and nothing is
        // selected.
        viewModel.SelectedMapping = viewModel.Mappings.FirstOrDefault(mapping => mapping.Input == input);
    }

    private void SelectTrigger(bool isLeft)
    {
        // A trigger selection replaces any button selection.
        if (ViewModel is { } viewModel)
            viewModel.SelectedMapping = null;

        SetSelectedTrigger(isLeft ? TriggerSide.Left : TriggerSide.Right);

        // The editor lives on the back, so selecting a trigger brings the
        // back of the controller around rather than asking for a manual flip.
        SetBackView(true);
        // The fade-in hides the callout until the flip completes and places it.
        // OnVisualizerFlipCompleted queues the pass again.
        QueueCalloutUpdate(animateShow: true);
    }

    /// <summary>The stage's empty-space rule: deselect whatever is selected.</summary>
    private void ClearSelection()
    {
        SetSelectedTrigger(TriggerSide.None);
        if (ViewModel is { } viewModel)
            viewModel.SelectedMapping = null;

        QueueCalloutUpdate();
    }

    private void SetSelectedTrigger(TriggerSide side)
    {
        _selectedTrigger = side;
        Visualizer.SelectedTrigger = side;
    }

    private void SetBackView(bool showBack)
    {
        // The visualizer is written only on a real change, so an unchanged face triggers no flip.
        if (Visualizer.IsBackView != showBack)
            Visualizer.IsBackView = showBack;

        // Setting IsChecked raises Checked synchronously. The flag lets OnFaceToggleChecked tell
        // this mirror write apart from a user click.
        _isSyncingFaceToggle = true;
        (showBack ? BackViewToggle : FrontViewToggle).IsChecked = true;
        _isSyncingFaceToggle = false;
    }

    private void OnFaceToggleChecked(object sender, RoutedEventArgs e)
    {
        // Writes from SetBackView only mirror a flip that already happened, and
        // the toggles can be checked while the view is still being built.
        if (_isSyncingFaceToggle || Visualizer is null)
            return;

        // Both radio buttons share this handler; the sender tells which face was chosen.
        var showBack = ReferenceEquals(sender, BackViewToggle);
        // Flipping to an empty back while a callout points at the front leaves a
        // selection that the canvas no longer draws: nothing highlighted, the
        // editor still open, and no visible connection to the controller. So a
        // non-shoulder selection is dropped when the back comes around.
        if (showBack && _selectedTrigger == TriggerSide.None
            && ViewModel?.SelectedMapping is { } mapping
            && (mapping.Input & ControllerVisualizerView.RearInputs) == 0)
        {
            ViewModel.SelectedMapping = null;
        }
        else if (!showBack && _selectedTrigger != TriggerSide.None)
        {
            // A trigger is only shown on the back, so returning to the front
            // drops the trigger selection for the same reason.
            SetSelectedTrigger(TriggerSide.None);
        }

        // The selection is adjusted before the flip, so the flip never starts with a selection the
        // new face cannot show.
        Visualizer.IsBackView = showBack;
        QueueCalloutUpdate();
    }

    private void OnVisualizerFlipCompleted(object sender, EventArgs e) =>
        QueueCalloutUpdate(animateShow: true);

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MappingsViewModel.LeftTriggerOutputKind):
            case nameof(MappingsViewModel.RightTriggerOutputKind):
                RefreshAssignments();
                QueueCalloutUpdate();
                break;
            case nameof(MappingsViewModel.LeftStickMode):
            case nameof(MappingsViewModel.RightStickMode):
                QueueCalloutUpdate();
                break;
            case nameof(MappingsViewModel.SelectedMapping):
                // The rule flips here, not in the visualizer: a shoulder button
                // has a back, every other face selection has nothing to show and
                // would leave a callout pointing at a hidden button.
                if (ViewModel?.SelectedMapping is { } selected)
                {
                    SetSelectedTrigger(TriggerSide.None);
                    if (Visualizer.IsBackView && (selected.Input & ControllerVisualizerView.RearInputs) == 0)
                        SetBackView(false);
                }

                // Reveal the callout only after the same update that places it, so
                // it cannot first appear at a stale position and then visibly move.
                QueueCalloutUpdate(animateShow: true);
                break;
        }
    }

    private void OnMappingsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // A Reset notification carries no OldItems, so both lists fall back to empty. Handlers on
        // removed rows are then not detached here.
        foreach (MappingItemViewModel mapping in e.OldItems ?? Array.Empty<object>())
            mapping.PropertyChanged -= OnMappingPropertyChanged;
        foreach (MappingItemViewModel mapping in e.NewItems ?? Array.Empty<object>())
            mapping.PropertyChanged += OnMappingPropertyChanged;
        // The callout is not queued here, because adding or removing rows changes only the
        // assignment marks and the summary.
        RefreshAssignments();
    }

    private void OnMappingPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change to what a button outputs affects the assignment marks and
        // the callout; other properties don't reposition anything.
        switch (e.PropertyName)
        {
            case nameof(MappingItemViewModel.OutputKind):
            case nameof(MappingItemViewModel.OutputDescription):
                RefreshAssignments();
                QueueCalloutUpdate();
                break;
        }
    }

    private void RefreshAssignments()
    {
        if (ViewModel is not { } viewModel) return;

        var inputs = ControllerButtons.None;
        var assignedCount = 0;
        // Input flags are OR-ed together, so the visualizer receives one mask covering every
        // assigned button.
        foreach (var mapping in viewModel.Mappings.Where(mapping => mapping.IsAssigned))
        {
            inputs |= mapping.Input;
            assignedCount++;
        }

        var triggers = TriggerSide.None;
        if (viewModel.LeftTriggerOutputKind != MappingOutputKind.Disabled)
            triggers |= TriggerSide.Left;
        if (viewModel.RightTriggerOutputKind != MappingOutputKind.Disabled)
            triggers |= TriggerSide.Right;

        // Triggers use their own mask, because their outputs live on the view model rather than in
        // Mappings.
        Visualizer.AssignedInputs = inputs;
        Visualizer.AssignedTriggers = triggers;
        // With a layer selected, the count leaves out shift buttons and names the layer. Otherwise
        // it reads as assigned out of the total rows.
        AssignedSummaryText.Text = viewModel.SelectedLayer is { } layer
            // A layer's summary leaves out its shift buttons.
            ? Localizer.F("Layer.AssignedSummary",
                         viewModel.Mappings.Count(mapping => mapping.IsAssigned && !mapping.IsShiftButton), layer.Name)
            : Localizer.F("Map.AssignedSummary", assignedCount, viewModel.Mappings.Count);
    }

    // --- Callout behaviour ------------------------------------------------

    private void OnStageMouseDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        // Clicks inside either callout keep the selection, so editing inside the card does not
        // close it.
        if (e.OriginalSource is DependencyObject source
            && (Callout.IsAncestorOf(source) || TriggerCallout.IsAncestorOf(source)))
            return;

        // The drawers float above the stage as siblings, so a click on their
        // dimmed backdrop never reaches here: it dismisses the drawer itself.
        // Esc is the same gesture from the keyboard.
        ClearSelection();
    }

    private void OnCloseCalloutClick(object sender, RoutedEventArgs e) => ClearSelection();

    private void OnViewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        // Esc closes the innermost thing that is open: the keyboard sheet, then
        // the drawer, then the selection.
        if (KeyboardSheet.Visibility == Visibility.Visible)
            KeyboardSheet.Visibility = Visibility.Collapsed;
        else if (_openSection != null)
            CloseDrawer();
        else
            ClearSelection();
        // Marking Esc handled stops it bubbling further, so one press closes exactly one level.
        e.Handled = true;
    }

    private void OnStageSizeChanged(object sender, SizeChangedEventArgs e) => QueueCalloutUpdate();

    private void QueueCalloutUpdate(bool animateShow = false)
    {
        // Several changes often arrive together; they share one placement pass.
        // A callout that should fade in starts transparent, so it never shows at
        // its old position before the pass places it.
        if (animateShow)
        {
            // Opacity is zeroed even when a pass is already queued, so a fade requested after the
            // first request still takes effect in the shared pass.
            Callout.Opacity = 0d;
            TriggerCallout.Opacity = 0d;
        }

        if (_calloutUpdateQueued)
            return;

        _calloutUpdateQueued = true;
        // Priority Loaded runs after layout has finished, so ActualWidth, geometry and transforms
        // are current when the callout is placed. The flag is cleared before UpdateCallout runs,
        // so a request made during the pass queues a fresh one rather than being lost.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _calloutUpdateQueued = false;
            UpdateCallout();
        });
    }

    private void UpdateCallout()
    {
        // Everything is hidden first, so each early return below leaves nothing pointing at a
        // stale spot.
        HideCallouts();

        // While a drawer is open no callout is shown. CloseDrawer queues the update again.
        if (_openSection is not null
            // No placing against a controller that is mid-flip; the end of the
            // flip queues the update again.
            || Visualizer.IsFlipping
            || CalloutLayer.ActualWidth < 1)
        {
            return;
        }

        if (_selectedTrigger != TriggerSide.None)
        {
            var isLeft = _selectedTrigger == TriggerSide.Left;
            TriggerBadge.Text = isLeft ? "LT" : "RT";
            TriggerTitle.Text = Localizer.T(isLeft ? "Map.Trigger.Left" : "Map.Trigger.Right");
            LeftTriggerEditor.Visibility = isLeft ? Visibility.Visible : Visibility.Collapsed;
            RightTriggerEditor.Visibility = isLeft ? Visibility.Collapsed : Visibility.Visible;
            PlaceCallout(TriggerCallout, Visualizer.GetTriggerElement(isLeft));
            return;
        }

        var mapping = ViewModel?.SelectedMapping;
        // GetInputElement may return null for an input that has no element on the diagram; in that
        // case no callout is shown.
        var target = mapping is null ? null : Visualizer.GetInputElement(mapping.Input);
        if (mapping is null || target is null)
            return;

        // Sticks, the D-pad and the system buttons get short symbols; every other input shows its
        // own name.
        CalloutBadge.Text = mapping.Input switch
        {
            ControllerButtons.LeftStick => "LS",
            ControllerButtons.RightStick => "RS",
            ControllerButtons.DPadUp => "↑",
            ControllerButtons.DPadDown => "↓",
            ControllerButtons.DPadLeft => "←",
            ControllerButtons.DPadRight => "→",
            ControllerButtons.Menu => "≡",
            ControllerButtons.View => "⧉",
            ControllerButtons.Guide => "⌂",
            _ => mapping.InputName
        };
        // The direction picker applies to both joystick clicks.
        LeftStickDirectionsPanel.Visibility = mapping.Input == ControllerButtons.LeftStick
            ? Visibility.Visible : Visibility.Collapsed;
        RightStickDirectionsPanel.Visibility = mapping.Input == ControllerButtons.RightStick
            ? Visibility.Visible : Visibility.Collapsed;
        GuideHint.Visibility = mapping.Input == ControllerButtons.Guide
            ? Visibility.Visible : Visibility.Collapsed;
        // Stick clicks say "on click" rather than "on press".
        OutputLabel.Text = mapping.Input is ControllerButtons.LeftStick or ControllerButtons.RightStick
            ? Localizer.T("Map.OnStickClick") : Localizer.T("Map.OnPress");

        PlaceCallout(Callout, target);
    }

    /// <summary>
    /// Places the callout beside the <em>actual</em> control it describes — derived
    /// from the diagram's own geometry each time — and draws the leader line to it.
    /// </summary>
    private void PlaceCallout(FrameworkElement callout, FrameworkElement target)
    {
        // A target that is not visible, such as one on the hidden face of the controller, leaves
        // every callout part hidden, because HideCallouts already ran.
        if (!target.IsVisible)
            return;

        // A Path's own geometry bounds hug the drawn shape in the path's coordinate space, while
        // its ActualWidth/Height can cover a larger stretched box. Any other element uses its
        // layout box.
        var targetBounds = target is System.Windows.Shapes.Path { Data: { } geometry }
            ? geometry.Bounds : new Rect(0, 0, target.ActualWidth, target.ActualHeight);
        var rawTargetBounds = target.TransformToVisual(CalloutLayer).TransformBounds(targetBounds);
        var surface = Visualizer.DrawingSurface;
        var controllerBounds = surface.TransformToVisual(CalloutLayer)
            .TransformBounds(new Rect(0, 0, surface.ActualWidth, surface.ActualHeight));

        // The bubble may use the whole stage height. Measure before placing, so
        // the placement works off the actual size.
        callout.MaxHeight = Math.Max(120d, CalloutLayer.ActualHeight - 2d * EdgeMargin);
        callout.Visibility = Visibility.Visible;
        // The card is measured at its fixed Width, so DesiredSize.Height is the height the
        // placement below has to fit on stage.
        callout.Measure(new Size(callout.Width, callout.MaxHeight));
        var size = callout.DesiredSize;

        // The callout goes beside the controller, on the side its target is on.
        var targetCentre = new Point(
            rawTargetBounds.Left + rawTargetBounds.Width / 2d,
            rawTargetBounds.Top + rawTargetBounds.Height / 2d);
        // A target exactly on the controller's centre line counts as the right side.
        var onRightSide = targetCentre.X >= controllerBounds.Left + controllerBounds.Width / 2d;

        var naturalLeft = onRightSide
            ? controllerBounds.Right + CalloutGap
            : controllerBounds.Left - CalloutGap - size.Width;

        // Math.Max keeps the clamp range valid when the card is wider than the stage. For example,
        // a 300 px layer and a 320 px card give 300 - 320 - 10 = -30, so maxLeft becomes 10 and
        // the card pins to the left margin.
        var maxLeft = Math.Max(EdgeMargin, CalloutLayer.ActualWidth - size.Width - EdgeMargin);
        var left = Math.Clamp(naturalLeft, EdgeMargin, maxLeft);

        // Align with the targeted element, then keep the complete card on stage.
        var maxTop = Math.Max(EdgeMargin, CalloutLayer.ActualHeight - size.Height - EdgeMargin);
        // The card's top sits 64 px above the target's centre, so the target lines up with the
        // card's upper part. For example, a centre at Y 200 gives top 136, unless that falls
        // outside [10, maxTop].
        var top = Math.Clamp(targetCentre.Y - 64d, EdgeMargin, maxTop);

        Canvas.SetLeft(callout, left);
        Canvas.SetTop(callout, top);

        // Leader line from the target's outer edge to the card's near edge,
        // with one elbow, ending within the card's height.
        var source = new Point(onRightSide ? rawTargetBounds.Right : rawTargetBounds.Left, targetCentre.Y);
        // The near edge is the card's left edge when it sits to the right of the controller, and
        // its right edge otherwise.
        var cardNearEdge = onRightSide ? left : left + size.Width;
        // The line meets the card at least 22 px inside its top and bottom edges, so it never
        // lands on a rounded corner.
        var targetY = Math.Clamp(source.Y, top + 22d, top + size.Height - 22d);
        // The elbow stays at least 8 px out from the target and 16 px short of the card. For
        // example, a source at X 500 and a card edge at 540 give an elbow at max(508, 524) = 524.
        var elbowX = onRightSide
            ? Math.Max(source.X + 8d, cardNearEdge - 16d)
            : Math.Min(source.X - 8d, cardNearEdge + 16d);

        LeaderLine.Points =
        [
            source,
            new Point(elbowX, source.Y),
            new Point(elbowX, targetY),
            new Point(cardNearEdge, targetY)
        ];
        LeaderLine.Visibility = Visibility.Visible;

        // The dot is centred on the line's start point at the target's outer edge.
        Canvas.SetLeft(LeaderDot, source.X - LeaderDot.Width / 2d);
        Canvas.SetTop(LeaderDot, source.Y - LeaderDot.Height / 2d);
        LeaderDot.Visibility = Visibility.Visible;

        // Fade in only when the queued update asked for it.
        if (callout.Opacity < 1d)
        {
            // The fade only runs when QueueCalloutUpdate(animateShow: true) set Opacity to 0
            // beforehand.
            callout.BeginAnimation(UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(140))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                    FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
                });
            // With FillBehavior.Stop the animated value is dropped when the fade ends and the
            // property falls back to this local value. Setting it to 1 also means the next
            // non-animated pass sees a full-opacity card and does not fade again.
            callout.Opacity = 1d;
        }
    }

    private void HideCallouts()
    {
        Callout.Visibility = Visibility.Collapsed;
        TriggerCallout.Visibility = Visibility.Collapsed;
        LeaderLine.Visibility = Visibility.Collapsed;
        LeaderDot.Visibility = Visibility.Collapsed;
    }
    private void OnRailClick(object sender, RoutedEventArgs e)
    {
        // The Buttons rail has no Tag, so clicking it always closes the drawer. Clicking the rail
        // button of the open drawer closes it too.
        var tag = (sender as FrameworkElement)?.Tag as string;
        if (string.IsNullOrEmpty(tag) || tag == _openSection)
            CloseDrawer();
        else
            OpenDrawer(tag);
    }

    // The Checks pill opens the same drawer as its rail button.
    private void OnChecksPillClick(object sender, RoutedEventArgs e) => OpenDrawer("Checks");

    private void OnVirtualSettingsLinkClick(object sender, RoutedEventArgs e) => OpenDrawer("Virtual");

    private void OnScrimMouseDown(object sender, MouseButtonEventArgs e) => CloseDrawer();

    private void OnCloseDrawerClick(object sender, RoutedEventArgs e) => CloseDrawer();

    private void OpenDrawer(string section, FrameworkElement? scrollTarget = null)
    {
        // An unknown section name is ignored, so the drawer state is left unchanged.
        if (!_sections.TryGetValue(section, out var info))
            return;

        // A drawer that is already open only gets its panel swapped; the
        // slide-in plays only when the drawer was closed.
        var wasOpen = _openSection is not null;
        _openSection = section;
        foreach (var candidate in _sections.Values)
            candidate.Panel.Visibility = ReferenceEquals(candidate.Panel, info.Panel)
                ? Visibility.Visible : Visibility.Collapsed;

        DrawerTitle.Text = Localizer.T(info.TitleKey);
        DrawerSubtitle.Text = Localizer.T(info.SubtitleKey);
        // Opening a drawer dismisses the keyboard sheet, so only one overlay is open at a time.
        KeyboardSheet.Visibility = Visibility.Collapsed;

        Scrim.Visibility = Visibility.Visible;
        Drawer.Visibility = Visibility.Visible;
        HideCallouts();
        RefreshRail();

        if (!wasOpen)
        {
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            DrawerOffset.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(48, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            Drawer.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            Scrim.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }

        // Scrolling waits for layout, because the newly visible panel has no positions until then
        // and TranslatePoint would be wrong.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (scrollTarget is not null && DrawerScroll.Content is UIElement content)
            {
                // Place the target a few pixels below the top of the drawer.
                var top = scrollTarget.TranslatePoint(new Point(0, 0), content).Y;
                // For example, a target 300 px down the content scrolls to 296. A target at the
                // very top clamps to 0.
                DrawerScroll.ScrollToVerticalOffset(Math.Max(0d, top - 4d));
            }
            else
            {
                DrawerScroll.ScrollToTop();
            }
        });
    }

    private void CloseDrawer()
    {
        _openSection = null;
        Drawer.Visibility = Visibility.Collapsed;
        Scrim.Visibility = Visibility.Collapsed;
        RefreshRail();
        // The callout was hidden while the drawer was open; bring it back.
        QueueCalloutUpdate(animateShow: true);
    }

    private void RefreshRail()
    {
        // The Buttons rail is checked exactly when no drawer is open, which is why the constructor
        // calls RefreshRail once.
        RailButtons.IsChecked = _openSection is null;
        foreach (var (key, info) in _sections)
            info.Button.IsChecked = key == _openSection;
    }

    private void OnStickSettingsLinkClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedMapping is not { } mapping)
            return;
        var leftStick = mapping.Input == ControllerButtons.LeftStick;
        // Any selection other than the left stick opens the right stick's drawer.
        OpenDrawer(leftStick ? "LeftStick" : "RightStick");
    }

    private void OnComboLinkClick(object sender, RoutedEventArgs e)
    {
        // "Combo with…" — hands the selected input to a new combination's first
        // key: a second controller input, or a keyboard/mouse chord.
        if (ViewModel is not { } viewModel || viewModel.SelectedMapping is not { } mapping)
            return;
        // The new combo is created first, so the writes below fill the new entry.
        viewModel.NewComboCommand.Execute(null);
        viewModel.ComboFirstInput = mapping.Input;
        // The second input must differ from the first. It falls back to A, or to B when the first
        // input is itself A.
        if (viewModel.ComboSecondInput == mapping.Input)
            viewModel.ComboSecondInput = mapping.Input == ControllerButtons.A
                ? ControllerButtons.B
                : ControllerButtons.A;
        OpenDrawer("Advanced", CombosCard);
    }

    private void OnSequenceLinkClick(object sender, RoutedEventArgs e)
    {
        // "Map next…" — hands the selected input to a new key sequence's first step.
        if (ViewModel is not { } viewModel || viewModel.SelectedMapping is not { } mapping)
            return;
        viewModel.NewKeySequenceCommand.Execute(null);
        // The selected input is written after the new sequence exists, so it becomes that
        // sequence's first step.
        viewModel.KeySequenceInput = mapping.Input;
        OpenDrawer("Advanced", SequencesCard);
    }

    private void OnGestureLinkClick(object sender, RoutedEventArgs e)
    {
        // "Where it leads…" — hands the selected input to a new gesture's detection
        // input; everything else about the gesture is built in the Advanced drawer.
        if (ViewModel is not { } viewModel || viewModel.SelectedMapping is not { } mapping)
            return;
        viewModel.NewButtonGestureCommand.Execute(null);
        viewModel.ButtonGestureInput = mapping.Input;
        OpenDrawer("Advanced", GesturesCard);
    }

    // --- Keyboard sheet: what a button "presses on a keyboard" --------------

    private void OnOpenKeyboardClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } viewModel) return;

        // The button's Tag picks what the sheet edits. Any other or missing Tag means a mapping
        // row.
        _keyboardTarget = ((sender as FrameworkElement)?.Tag as string) switch
        {
            "LeftTrigger" => KeyboardTarget.LeftTrigger,
            "RightTrigger" => KeyboardTarget.RightTrigger,
            _ => KeyboardTarget.Mapping
        };

        switch (_keyboardTarget)
        {
            case KeyboardTarget.LeftTrigger:
                KeyboardSheetTarget.Text = "LT";
                KeyboardPicker.SelectedOutputKind = viewModel.LeftTriggerOutputKind;
                KeyboardPicker.SelectedKey = viewModel.LeftTriggerKey;
                break;
            case KeyboardTarget.RightTrigger:
                KeyboardSheetTarget.Text = "RT";
                KeyboardPicker.SelectedOutputKind = viewModel.RightTriggerOutputKind;
                KeyboardPicker.SelectedKey = viewModel.RightTriggerKey;
                break;
            default:
                // Prefer the button's own row (its DataContext), falling back to
                // the selected button.
                _keyboardMapping = (sender as FrameworkElement)?.DataContext as MappingItemViewModel
                    ?? viewModel.SelectedMapping;
                // With no row and no selection, the sheet stays closed.
                if (_keyboardMapping is null)
                    return;
                // A keyboard/mouse row is named by its source input.
                KeyboardSheetTarget.Text = ReferenceEquals(_keyboardMapping, viewModel.SelectedMapping)
                    ? _keyboardMapping.InputName
                    : viewModel.KeyboardMouseItems.FirstOrDefault(item => ReferenceEquals(item.Editor, _keyboardMapping))?.InputDisplay
                        ?? string.Empty;
                KeyboardPicker.SelectedOutputKind = _keyboardMapping.OutputKind;
                KeyboardPicker.SelectedKey = _keyboardMapping.SelectedKey;
                break;
        }

        KeyboardSheet.Visibility = Visibility.Visible;
    }

    private void OnCloseKeyboardClick(object sender, RoutedEventArgs e) =>
        KeyboardSheet.Visibility = Visibility.Collapsed;

    private void OnKeyboardKeyPicked(object sender, Key key)
    {
        if (ViewModel is not { } viewModel)
            return;

        switch (_keyboardTarget)
        {
            case KeyboardTarget.LeftTrigger:
                // The output kind is switched to Keyboard before the key is stored, so the
                // captured key belongs to a keyboard output.
                viewModel.LeftTriggerOutputKind = MappingOutputKind.Keyboard;
                viewModel.CaptureLeftTriggerKey(key);
                break;
            case KeyboardTarget.RightTrigger:
                viewModel.RightTriggerOutputKind = MappingOutputKind.Keyboard;
                viewModel.CaptureRightTriggerKey(key);
                break;
            default:
                if (_keyboardMapping is not null)
                {
                    _keyboardMapping.OutputKind = MappingOutputKind.Keyboard;
                    _keyboardMapping.CaptureKey(key);
                }
                break;
        }

        // The sheet closes after any pick. Esc or the close button dismisses it without a change.
        KeyboardSheet.Visibility = Visibility.Collapsed;
    }

    private void OnKeyboardMousePicked(object sender, MappingOutputKind kind)
    {
        if (ViewModel is not { } viewModel)
            return;

        switch (_keyboardTarget)
        {
            case KeyboardTarget.LeftTrigger:
                viewModel.LeftTriggerOutputKind = kind;
                break;
            case KeyboardTarget.RightTrigger:
                viewModel.RightTriggerOutputKind = kind;
                break;
            default:
                if (_keyboardMapping is not null)
                    _keyboardMapping.OutputKind = kind;
                break;
        }

        KeyboardSheet.Visibility = Visibility.Collapsed;
    }

    // Enter commits the typed number straight away. Wired through a style's
    // EventSetter, so every number box shares it.
    private void OnSensitivityBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter
            && sender is TextBox box)
        {
            // UpdateSource pushes the text at once, whatever the binding's UpdateSourceTrigger is.
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Selecting all lets the next number typed replace the committed one.
            box.SelectAll();
            e.Handled = true;
        }
    }

    // Alt combinations arrive as Key.System; the real key is in SystemKey.
    private static Key ResolveKey(KeyEventArgs e) =>
        e.Key == Key.System ? e.SystemKey : e.Key;

    // One handler for every mapping row's key box: the row is its DataContext.
    private void OnKeyCapturePreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The row comes from the box's DataContext, so one handler serves every template instance.
        if (sender is not FrameworkElement { DataContext: MappingItemViewModel mapping }) return;
        mapping.CaptureKey(ResolveKey(e));
        e.Handled = true;
    }

    private void OnLeftStickKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        CaptureStickKey(sender, e, (viewModel, direction, key) => viewModel.CaptureLeftStickKey(direction, key));

    private void OnRightStickKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        CaptureStickKey(sender, e, (viewModel, direction, key) => viewModel.CaptureRightStickKey(direction, key));

    private void CaptureStickKey(object sender, KeyEventArgs e,
        Action<MappingsViewModel, StickDirection, Key> capture)
    {
        // The box's Tag must parse as a StickDirection ("Up", "Down", "Left" or "Right"). Any
        // other Tag leaves the key unhandled.
        if (ViewModel is not { } viewModel || sender is not FrameworkElement { Tag: string tag }
            || !Enum.TryParse(tag, out StickDirection direction))
            return;
        capture(viewModel, direction, ResolveKey(e));
        e.Handled = true;
    }

    private void OnComboKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        Capture(e, (viewModel, key) => viewModel.CaptureComboKey(key));

    private void OnKeySequenceKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        Capture(e, (viewModel, key) => viewModel.CaptureKeySequenceKey(key));

    private void OnGestureTapKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        Capture(e, (viewModel, key) => viewModel.CaptureGestureTapKey(key));

    private void OnGestureHoldKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        Capture(e, (viewModel, key) => viewModel.CaptureGestureHoldKey(key));

    private void OnGestureDoubleTapKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        Capture(e, (viewModel, key) => viewModel.CaptureGestureDoubleTapKey(key));

    private void OnLeftTriggerKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        Capture(e, (viewModel, key) => viewModel.CaptureLeftTriggerKey(key));

    private void OnRightTriggerKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        Capture(e, (viewModel, key) => viewModel.CaptureRightTriggerKey(key));

    private void OnMacroKeyCapturePreviewKeyDown(object sender, KeyEventArgs e) =>
        Capture(e, (viewModel, key) => viewModel.CaptureNewStepKey(key));

    private void OnEditMacrosLinkClick(object sender, RoutedEventArgs e) => OpenDrawer("Advanced");

    /// <summary>
    /// A left click yields null, so it is never recorded and still focuses the box as usual.
    /// </summary>
    private static DesktopInput? MouseSource(MouseButtonEventArgs e) => e.ChangedButton switch
    {
        MouseButton.Right => DesktopInput.ForMouse(Mouse.MouseButton.Right),
        MouseButton.Middle => DesktopInput.ForMouse(Mouse.MouseButton.Middle),
        MouseButton.XButton1 => DesktopInput.ForMouse(Mouse.MouseButton.XButton1),
        MouseButton.XButton2 => DesktopInput.ForMouse(Mouse.MouseButton.XButton2),
        _ => null
    };

    /// <summary>
    /// A positive delta means up; zero or a negative delta counts as down. The last two arguments
    /// are unused defaults for a wheel input.
    /// </summary>
    private static DesktopInput WheelSource(MouseWheelEventArgs e) => new(
        e.Delta > 0 ? DesktopInputKind.MouseWheelUp : DesktopInputKind.MouseWheelDown,
        default,
        Mouse.MouseButton.Left);

    // The box that records a new keyboard/mouse input: a key, a mouse button
    // or the wheel. Tab still moves focus instead of being recorded.
    private void OnKeyboardMouseAddKeyDown(object sender, KeyEventArgs e)
    {
        var key = ResolveKey(e);
        // Tab is left unhandled so it still moves focus. Key.None is ignored.
        if (ViewModel is not { } viewModel || key is Key.None or Key.Tab)
            return;
        viewModel.AddKeyboardMouseInput(DesktopInput.ForKey(key));
        e.Handled = true;
    }

    private void OnKeyboardMouseAddMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is { } viewModel && MouseSource(e) is { } source)
        {
            viewModel.AddKeyboardMouseInput(source);
            e.Handled = true;
        }
    }

    private void OnKeyboardMouseAddWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel up/down has no "grab it" gesture; scrolling inside the little
        // dashed box is the gesture (it is focused because you just clicked it).
        if (ViewModel is not { } viewModel || sender is not UIElement { IsKeyboardFocused: true })
            return;
        viewModel.AddKeyboardMouseInput(WheelSource(e));
        e.Handled = true;
    }

    private void OnKeyboardMouseSourceKeyDown(object sender, KeyEventArgs e)
    {
        var key = ResolveKey(e);
        if (ViewModel is not { } viewModel
            || sender is not FrameworkElement { DataContext: KeyboardMouseItemViewModel item }
            || key == Key.None)
            return;
        viewModel.ChangeKeyboardMouseInput(item, DesktopInput.ForKey(key));
        e.Handled = true;
    }

    private void OnKeyboardMouseSourceMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is { } viewModel
            && sender is FrameworkElement { DataContext: KeyboardMouseItemViewModel item }
            && MouseSource(e) is { } source)
        {
            viewModel.ChangeKeyboardMouseInput(item, source);
            e.Handled = true;
        }
    }

    private void OnKeyboardMouseSourceWheel(object sender, MouseWheelEventArgs e)
    {
        if (ViewModel is { } viewModel
            && sender is FrameworkElement { IsKeyboardFocused: true, DataContext: KeyboardMouseItemViewModel item })
        {
            viewModel.ChangeKeyboardMouseInput(item, WheelSource(e));
            e.Handled = true;
        }
    }

    // --- Keyboard/mouse chord capture for combinations ------------------------

    private void OnComboDesktopKeyDown(object sender, KeyEventArgs e)
    {
        var key = ResolveKey(e);
        if (ViewModel is not { } viewModel || key is Key.None or Key.Tab)
            return;
        viewModel.CaptureComboDesktop(
            (sender as FrameworkElement)?.Tag as string == "First",
            DesktopInput.ForKey(key));
        e.Handled = true;
    }

    private void OnComboDesktopMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is { } viewModel && MouseSource(e) is { } source)
        {
            viewModel.CaptureComboDesktop(
                (sender as FrameworkElement)?.Tag as string == "First",
                source);
            e.Handled = true;
        }
    }

    // --- Radial menu ----------------------------------------------------------

    // Jumps straight to the card that owns the radial menu.
    private void OnEditRadialLinkClick(object sender, RoutedEventArgs e) => OpenDrawer("Advanced", RadialCard);

    private void OnToggleRadialSliceClick(object sender, RoutedEventArgs e)
    {
        // The slice comes from the clicked button's DataContext, so a button outside a slice row
        // does nothing.
        if (ViewModel is { } viewModel && (sender as FrameworkElement)?.DataContext is RadialSliceViewModel slice)
            viewModel.ToggleRadialSlice(slice);
    }

    private void OnRemoveRadialSliceClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && (sender as FrameworkElement)?.DataContext is RadialSliceViewModel slice)
            viewModel.RemoveRadialSlice(slice);
    }

    // --- KeyboardMouse drawer: per-row toggles and remove --------------------

    private void OnToggleKeyboardMouseClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && (sender as FrameworkElement)?.DataContext is KeyboardMouseItemViewModel item)
            viewModel.ToggleKeyboardMouseItem(item);
    }

    private void OnRemoveKeyboardMouseClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && (sender as FrameworkElement)?.DataContext is KeyboardMouseItemViewModel item)
            viewModel.RemoveKeyboardMouseItem(item);
    }

    /// <summary>Shared capture for the focused key boxes: pass the key along, stop further handling.</summary>
    private void Capture(KeyEventArgs e, Action<MappingsViewModel, Key> capture)
    {
        // Without a view model the key is left unhandled and reaches the box normally.
        if (ViewModel is not { } viewModel) return;
        capture(viewModel, ResolveKey(e));
        e.Handled = true;
    }
}
