/*
 * Builds a clickable picture of a keyboard (main block, navigation keys and numpad) plus a column
 * of mouse buttons, and raises KeyPicked or MouseButtonPicked when a cap is clicked. CreateLayout
 * assembles the blocks through BuildBlock and BuildMouseColumn, and these record every button they
 * create in the two dictionaries. RefreshHighlight then uses those dictionaries to set each
 * button's Tag to whether it matches the current selection. Both dependency properties call it
 * when they change. A language change throws away the whole layout and rebuilds it, so the
 * dictionaries must be cleared first and the highlight reapplied afterwards.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.Controls;

public sealed class KeyboardPicker : ContentControl
{
    /// <summary>
    /// Changing the key repaints highlights, but a key cap only shows as selected while
    /// SelectedOutputKind is Keyboard.
    /// </summary>
    public static readonly DependencyProperty SelectedKeyProperty =
        DependencyProperty.Register(nameof(SelectedKey), typeof(Key), typeof(KeyboardPicker), new PropertyMetadata(Key.None, (d, _) => ((KeyboardPicker)d).RefreshHighlight()));

    /// <summary>
    /// With the default Disabled, no keyboard cap and no mouse button matches, so nothing starts
    /// highlighted.
    /// </summary>
    public static readonly DependencyProperty SelectedOutputKindProperty =
        DependencyProperty.Register(nameof(SelectedOutputKind), typeof(MappingOutputKind), typeof(KeyboardPicker), new PropertyMetadata(MappingOutputKind.Disabled, (d, _) => ((KeyboardPicker)d).RefreshHighlight()));

    /// <summary>
    /// One key unit is 36 pixels tall and wide, and Gap is the right margin after every cap and the
    /// bottom margin under every row.
    /// </summary>
    private const double Unit = 36;
    private const double Gap = 4;

    // Each key: (label, key, width in units). Labels starting with "@" are localization keys.
    private static readonly (string Label, Key Key, double Width)[][] MainBlock =
    {
        new[] { ("Esc", Key.Escape, 1d), ("", Key.None, 1d), ("F1", Key.F1, 1d), ("F2", Key.F2, 1d), ("F3", Key.F3, 1d), ("F4", Key.F4, 1d), ("", Key.None, .5), ("F5", Key.F5, 1d), ("F6", Key.F6, 1d), ("F7", Key.F7, 1d), ("F8", Key.F8, 1d), ("", Key.None, .5), ("F9", Key.F9, 1d), ("F10", Key.F10, 1d), ("F11", Key.F11, 1d), ("F12", Key.F12, 1d) },
        new[] { ("`", Key.Oem3, 1d), ("1", Key.D1, 1d), ("2", Key.D2, 1d), ("3", Key.D3, 1d), ("4", Key.D4, 1d), ("5", Key.D5, 1d), ("6", Key.D6, 1d), ("7", Key.D7, 1d), ("8", Key.D8, 1d), ("9", Key.D9, 1d), ("0", Key.D0, 1d), ("-", Key.OemMinus, 1d), ("=", Key.OemPlus, 1d), ("⌫", Key.Back, 2d) },
        new[] { ("Tab", Key.Tab, 1.5), ("Q", Key.Q, 1), ("W", Key.W, 1), ("E", Key.E, 1), ("R", Key.R, 1), ("T", Key.T, 1), ("Y", Key.Y, 1), ("U", Key.U, 1), ("I", Key.I, 1), ("O", Key.O, 1), ("P", Key.P, 1), ("[", Key.Oem4, 1), ("]", Key.Oem6, 1), ("\\", Key.Oem5, 1.5) },
        new[] { ("Caps", Key.CapsLock, 1.75), ("A", Key.A, 1), ("S", Key.S, 1), ("D", Key.D, 1), ("F", Key.F, 1), ("G", Key.G, 1), ("H", Key.H, 1), ("J", Key.J, 1), ("K", Key.K, 1), ("L", Key.L, 1), (";", Key.OemSemicolon, 1), ("'", Key.OemQuotes, 1), ("Enter", Key.Enter, 2.25) },
        new[] { ("Shift", Key.LeftShift, 2.25), ("Z", Key.Z, 1), ("X", Key.X, 1), ("C", Key.C, 1), ("V", Key.V, 1), ("B", Key.B, 1), ("N", Key.N, 1), ("M", Key.M, 1), (",", Key.OemComma, 1), (".", Key.OemPeriod, 1), ("/", Key.Oem2, 1), ("Shift", Key.RightShift, 2.75) },
        new[] { ("Ctrl", Key.LeftCtrl, 1.25), ("Win", Key.LWin, 1.25), ("Alt", Key.LeftAlt, 1.25), ("@Key.Space", Key.Space, 6.25), ("Alt", Key.RightAlt, 1.25), ("Win", Key.RWin, 1.25), ("Menu", Key.Apps, 1.25), ("Ctrl", Key.RightCtrl, 1.25) },
    };

    /// <summary>
    /// Rows pair up by index with MainBlock rows. The empty row still becomes a full-height blank
    /// line, which pushes the arrow keys down to sit beside the Shift and Ctrl rows.
    /// </summary>
    private static readonly (string, Key, double)[][] NavigationBlock =
    {
        new[] { ("PrtSc", Key.PrintScreen, 1d), ("ScrLk", Key.Scroll, 1d), ("Pause", Key.Pause, 1d) },
        new[] { ("Ins", Key.Insert, 1d), ("Home", Key.Home, 1d), ("PgUp", Key.PageUp, 1d) },
        new[] { ("Del", Key.Delete, 1d), ("End", Key.End, 1d), ("PgDn", Key.PageDown, 1d) },
        System.Array.Empty<(string, Key, double)>(),
        new[] { ("", Key.None, 1d), ("↑", Key.Up, 1d) },
        new[] { ("←", Key.Left, 1d), ("↓", Key.Down, 1d), ("→", Key.Right, 1d) },
    };

    /// <summary>
    /// The leading empty row drops NumLock down to the digit row, lining it up with the main
    /// block's second row.
    /// </summary>
    private static readonly (string, Key, double)[][] NumpadBlock =
    {
        System.Array.Empty<(string, Key, double)>(),
        new[] { ("Num", Key.NumLock, 1d), ("/", Key.Divide, 1d), ("*", Key.Multiply, 1d), ("-", Key.Subtract, 1d) },
        new[] { ("7", Key.NumPad7, 1d), ("8", Key.NumPad8, 1d), ("9", Key.NumPad9, 1d), ("+", Key.Add, 1d) },
        new[] { ("4", Key.NumPad4, 1d), ("5", Key.NumPad5, 1d), ("6", Key.NumPad6, 1d) },
        new[] { ("1", Key.NumPad1, 1d), ("2", Key.NumPad2, 1d), ("3", Key.NumPad3, 1d) },
        new[] { ("0", Key.NumPad0, 2d), (".", Key.Decimal, 1d) },
    };

    /// <summary>
    /// The first element is a localization key passed to Localizer.T, not display text.
    /// </summary>
    private static readonly (string Key, MappingOutputKind Kind)[] MouseButtons =
    {
        ("Picker.Mouse.Left", MappingOutputKind.LeftMouseButton),
        ("Picker.Mouse.Right", MappingOutputKind.RightMouseButton),
        ("Picker.Mouse.Middle", MappingOutputKind.MiddleMouseButton),
        ("Picker.Mouse.X1", MappingOutputKind.XButton1),
        ("Picker.Mouse.X2", MappingOutputKind.XButton2),
    };

    /// <summary>
    /// Each key maps to a list of caps so highlighting reaches every cap bound to that key.
    /// </summary>
    private readonly Dictionary<Key, List<Button>> _keyButtons = new();
    private readonly Dictionary<MappingOutputKind, Button> _mouseButtons = new();

    public KeyboardPicker()
    {
        Focusable = false;
        Content = CreateLayout();
        // Subscribing only while loaded stops the static LanguageChanged event from keeping an
        // unloaded picker alive.
        Loaded += (_, _) => Localization.Localizer.LanguageChanged += OnLanguageChanged;
        Unloaded += (_, _) => Localization.Localizer.LanguageChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The old buttons are dropped from the dictionaries so RefreshHighlight only touches caps
        // in the new layout.
        _keyButtons.Clear();
        _mouseButtons.Clear();
        Content = CreateLayout();
        // The freshly built buttons carry no Tag yet, so the current selection has to be applied
        // again.
        RefreshHighlight();
    }

    private static string ResolveLabel(string label)
        => label.StartsWith('@') ? Localization.Localizer.T(label[1..]) : label;

    public event EventHandler<Key>? KeyPicked;
    public event EventHandler<MappingOutputKind>? MouseButtonPicked;

    public Key SelectedKey
    {
        get => (Key)GetValue(SelectedKeyProperty);
        set => SetValue(SelectedKeyProperty, value);
    }

    public MappingOutputKind SelectedOutputKind
    {
        get => (MappingOutputKind)GetValue(SelectedOutputKindProperty);
        set => SetValue(SelectedOutputKindProperty, value);
    }

    /// <summary>
    /// The blocks sit side by side, separated by 18-pixel spacers.
    /// </summary>
    private StackPanel CreateLayout()
    {
        var root = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        root.Children.Add(BuildBlock(MainBlock));
        root.Children.Add(new Border { Width = 18 });
        root.Children.Add(BuildBlock(NavigationBlock));
        root.Children.Add(new Border { Width = 18 });
        root.Children.Add(BuildBlock(NumpadBlock));
        root.Children.Add(new Border { Width = 18 });
        root.Children.Add(BuildMouseColumn());
        return root;
    }

    private StackPanel BuildBlock((string Label, Key Key, double Width)[][] rows)
    {
        var block = new StackPanel();
        foreach (var row in rows)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Height = Unit, Margin = new Thickness(0, 0, 0, Gap) };
            foreach (var (label, key, units) in row)
            {
                // The width spans any gaps a wider key swallows. For example, 2 units gives 2*36 +
                // 1*4 = 76, 1.5 gives 54 + 4 = 58, and 0.5 gives 18 + 0 = 18.
                var width = units * Unit + (Math.Ceiling(units) - 1) * Gap;
                if (key == Key.None)
                {
                    // Spacers have no right margin, so Gap is added to match a cap's footprint. A
                    // 1-unit spacer takes 40 pixels.
                    line.Children.Add(new Border { Width = width + Gap });
                    continue;
                }

                var button = CreateKeyCap(ResolveLabel(label), width);
                // The tooltip shows the enum name, for example "Oem3" for the backtick cap.
                button.ToolTip = key.ToString();
                // Each lambda captures its own deconstructed key, so every cap reports the key it
                // was built for.
                button.Click += (_, _) => KeyPicked?.Invoke(this, key);
                if (!_keyButtons.TryGetValue(key, out var list))
                {
                    _keyButtons[key] = list = new List<Button>();
                }

                list.Add(button);
                line.Children.Add(button);
            }

            block.Children.Add(line);
        }

        return block;
    }

    private StackPanel BuildMouseColumn()
    {
        // The column is exactly as wide as the 104-pixel mouse caps below it.
        var column = new StackPanel { Width = 104 };
        column.Children.Add(new TextBlock
        {
            Text = Localization.Localizer.T("Picker.Mouse"),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 0, 0, 8),
            Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush"),
        });

        foreach (var (label, kind) in MouseButtons)
        {
            var button = CreateKeyCap(Localization.Localizer.T(label), 104);
            button.Margin = new Thickness(0, 0, 0, 4);
            button.Click += (_, _) => MouseButtonPicked?.Invoke(this, kind);
            // Each output kind has one button, so a repeated kind would replace the earlier entry.
            _mouseButtons[kind] = button;
            column.Children.Add(button);
        }

        return column;
    }

    private Button CreateKeyCap(string label, double width)
    {
        // Labels longer than three characters get the smaller font, so "Enter" uses 10.5 and "F12"
        // uses 12. KeyCapButton is resolved the same way as the brush above.
        return new Button
        {
            Content = label,
            Width = width,
            Height = Unit,
            Margin = new Thickness(0, 0, Gap, 0),
            Padding = new Thickness(0),
            FontSize = label.Length > 3 ? 10.5 : 12,
            Style = (Style)FindResource("KeyCapButton"),
        };
    }

    private void RefreshHighlight()
    {
        foreach (var (key, buttons) in _keyButtons)
        {
            // A key is selected only when the output kind is Keyboard and the key matches, which
            // keeps a stale SelectedKey from lighting up while a mouse button is chosen.
            var selected = SelectedOutputKind == MappingOutputKind.Keyboard && key == SelectedKey;
            foreach (var button in buttons)
            {
                button.Tag = selected;
            }
        }

        foreach (var (kind, button) in _mouseButtons)
        {
            // Mouse buttons match on the output kind alone, so selecting LeftMouseButton tags only
            // that button as true.
            button.Tag = kind == SelectedOutputKind;
        }
    }
}
