/*
 * Code-behind for a clickable controller drawing with a front and a back face. It maps named parts
 * to button flags and raises selection events for clicks on buttons and triggers, and it animates
 * flips between the two faces. Setting IsBackView starts the flip through a property-change
 * callback. The flip shrinks the horizontal scale to zero, swaps which face is visible, expands
 * the scale again, then clears the animation and raises FlipCompleted. Element lookups only return
 * parts on the face currently visible, so until the midpoint of a flip they still see the old
 * face.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfControl = System.Windows.Controls.UserControl;

namespace ControllerMapper.UI.Views;

public partial class ControllerVisualizerView : WpfControl
{
    public ControllerVisualizerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both the shrink phase and the expand phase use this duration, so a full flip takes about 240
    /// ms.
    /// </summary>
    private static readonly TimeSpan HalfFlipDuration = TimeSpan.FromMilliseconds(120);

    public static readonly DependencyProperty SelectedInputProperty =
        DependencyProperty.Register(
            nameof(SelectedInput),
            typeof(Input.ControllerButtons),
            typeof(ControllerVisualizerView),
            new PropertyMetadata(Input.ControllerButtons.None));

    public static readonly DependencyProperty AssignedInputsProperty =
        DependencyProperty.Register(
            nameof(AssignedInputs),
            typeof(Input.ControllerButtons),
            typeof(ControllerVisualizerView),
            new PropertyMetadata(Input.ControllerButtons.None));

    public static readonly DependencyProperty SelectedTriggerProperty =
        DependencyProperty.Register(
            nameof(SelectedTrigger),
            typeof(TriggerSide),
            typeof(ControllerVisualizerView),
            new PropertyMetadata(TriggerSide.None));

    public static readonly DependencyProperty AssignedTriggersProperty =
        DependencyProperty.Register(
            nameof(AssignedTriggers),
            typeof(TriggerSide),
            typeof(ControllerVisualizerView),
            new PropertyMetadata(TriggerSide.None));

    /// <summary>
    /// WPF runs this callback only when the effective value changes, so assigning the current value
    /// again does not start a flip.
    /// </summary>
    public static readonly DependencyProperty IsBackViewProperty =
        DependencyProperty.Register(
            nameof(IsBackView),
            typeof(bool),
            typeof(ControllerVisualizerView),
            new PropertyMetadata(false, (d, e) => ((ControllerVisualizerView)d).AnimateFlip((bool)e.NewValue)));

    /// <summary>
    /// Carries the button flag that PartInputs maps to the clicked part's name.
    /// </summary>
    public event EventHandler<ControllerInputSelectedEventArgs>? InputSelected;
    /// <summary>
    /// The argument is true for either left trigger part and false for everything else.
    /// </summary>
    public event EventHandler<bool>? TriggerSelected;
    /// <summary>
    /// Raised only after an animated flip finishes; a face change applied before the control loads
    /// never raises it.
    /// </summary>
    public event EventHandler? FlipCompleted;

    public Input.ControllerButtons SelectedInput
    {
        get => (Input.ControllerButtons)GetValue(SelectedInputProperty);
        set => SetValue(SelectedInputProperty, value);
    }

    public Input.ControllerButtons AssignedInputs
    {
        get => (Input.ControllerButtons)GetValue(AssignedInputsProperty);
        set => SetValue(AssignedInputsProperty, value);
    }

    public TriggerSide SelectedTrigger
    {
        get => (TriggerSide)GetValue(SelectedTriggerProperty);
        set => SetValue(SelectedTriggerProperty, value);
    }

    public TriggerSide AssignedTriggers
    {
        get => (TriggerSide)GetValue(AssignedTriggersProperty);
        set => SetValue(AssignedTriggersProperty, value);
    }

    public bool IsBackView
    {
        get => (bool)GetValue(IsBackViewProperty);
        set => SetValue(IsBackViewProperty, value);
    }

    /// <summary>
    /// True from the start of the shrink phase until the expand phase completes.
    /// </summary>
    public bool IsFlipping { get; private set; }

    public FrameworkElement DrawingSurface => DrawingRoot;

    /// <summary>
    /// These are the only flags with both a front part and a back part in PartInputs.
    /// </summary>
    internal const Input.ControllerButtons RearInputs =
        Input.ControllerButtons.LeftBumper | Input.ControllerButtons.RightBumper;

    /// <summary>
    /// Keys are element names from the XAML, and several names can share one flag, so a single flag
    /// may resolve to more than one element.
    /// </summary>
    internal static IReadOnlyDictionary<string, Input.ControllerButtons> PartInputs { get; } =
        new Dictionary<string, Input.ControllerButtons>
        {
            ["AButton"] = Input.ControllerButtons.A,
            ["BButton"] = Input.ControllerButtons.B,
            ["XButton"] = Input.ControllerButtons.X,
            ["YButton"] = Input.ControllerButtons.Y,
            ["LeftBumper"] = Input.ControllerButtons.LeftBumper,
            ["RightBumper"] = Input.ControllerButtons.RightBumper,
            ["LeftBumperBack"] = Input.ControllerButtons.LeftBumper,
            ["RightBumperBack"] = Input.ControllerButtons.RightBumper,
            ["LeftStick"] = Input.ControllerButtons.LeftStick,
            ["RightStick"] = Input.ControllerButtons.RightStick,
            ["DPadUp"] = Input.ControllerButtons.DPadUp,
            ["DPadDown"] = Input.ControllerButtons.DPadDown,
            ["DPadLeft"] = Input.ControllerButtons.DPadLeft,
            ["DPadRight"] = Input.ControllerButtons.DPadRight,
            ["MenuButton"] = Input.ControllerButtons.Menu,
            ["ViewButton"] = Input.ControllerButtons.View,
            ["GuideButton"] = Input.ControllerButtons.Guide,
        };

    /// <summary>
    /// Compares with equality, so a combined flag or None matches no entry and the method returns
    /// null. With the back view showing, LeftBumper skips the front "LeftBumper" part and returns
    /// "LeftBumperBack".
    /// </summary>
    public FrameworkElement? GetInputElement(Input.ControllerButtons input)
    {
        return PartInputs
            .Where(pair => pair.Value == input)
            .Select(pair => FindName(pair.Key) as FrameworkElement)
            .FirstOrDefault(element => element != null && IsOnVisibleFace(element));
    }

    /// <summary>
    /// Picks one of four trigger parts by current face and side, not by the flip state.
    /// </summary>
    public FrameworkElement GetTriggerElement(bool isLeft)
    {
        return IsBackView
            ? isLeft ? LeftTriggerBack : RightTriggerBack
            : isLeft ? LeftTriggerPart : RightTriggerPart;
    }

    /// <summary>
    /// A part belongs to a face when it lies anywhere inside that face's element tree.
    /// </summary>
    private bool IsOnVisibleFace(FrameworkElement element)
    {
        return (IsBackView ? BackFace : FrontFace).IsAncestorOf(element);
    }

    private void AnimateFlip(bool showBack)
    {
        // Before loading, the face is switched instantly with no animation, no IsFlipping change
        // and no FlipCompleted event.
        if (!IsLoaded)
        {
            ApplyFace(showBack);
            return;
        }

        IsFlipping = true;

        DoubleAnimation shrink = new DoubleAnimation(1, 0, HalfFlipDuration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        };
        
        shrink.Completed += (_, _) =>
        {
            // Reads the property at the midpoint instead of the captured argument, so the swap
            // uses whatever value IsBackView holds then.
            ApplyFace(IsBackView);

            DoubleAnimation expand = new DoubleAnimation(0, 1, HalfFlipDuration)
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            
            expand.Completed += (_, _) =>
            {
                // Removing the animation is needed because a finished animation keeps holding its
                // end value over ScaleX; the local value of 1 then takes effect.
                FlipScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                FlipScale.ScaleX = 1;
                IsFlipping = false;
                FlipCompleted?.Invoke(this, EventArgs.Empty);
            };
            FlipScale.BeginAnimation(ScaleTransform.ScaleXProperty, expand);
        };
        FlipScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
    }

    private void ApplyFace(bool showBack)
    {
        FrontFace.Visibility = showBack ? Visibility.Collapsed : Visibility.Visible;
        BackFace.Visibility = showBack ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnInputSelected(object sender, MouseButtonEventArgs e)
    {
        // Clicks on unnamed parts or on names missing from PartInputs are ignored, and the event
        // is left unhandled so it keeps bubbling.
        if (sender is not FrameworkElement { Name: { Length: > 0 } name } ||
            !PartInputs.TryGetValue(name, out Input.ControllerButtons input))
        {
            return;
        }

        InputSelected?.Invoke(this, new ControllerInputSelectedEventArgs(input));
        // Marking the event handled stops it from bubbling to parent elements.
        e.Handled = true;
    }

    private void OnTriggerSelected(object sender, MouseButtonEventArgs e)
    {
        // Any sender that is not one of the two left trigger parts counts as a right trigger.
        TriggerSelected?.Invoke(this, sender == LeftTriggerPart || sender == LeftTriggerBack);
        e.Handled = true;
    }
}
