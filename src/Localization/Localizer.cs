using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

using ControllerMapper.Core.Mvvm;

namespace ControllerMapper.Localization;

/// <summary>
/// The app's texts by key, read from the string tables that ship inside the assembly
/// (Localization/Strings.{code}.json). A key missing from the current language falls back to
/// English, then to the key itself.
/// </summary>
public static class Localizer
{
    private const string FallbackCode = "en";

    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = [];
    /// <summary>
    /// Tables is declared above, so it already exists when this initializer calls Load.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _current = Load(FallbackCode);

    public static event EventHandler? LanguageChanged;

    public static IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new LanguageOption("en", "English"),
    ];

    public static LanguageOption? CurrentOption { get; private set; } = Languages[0];

    /// <summary>
    /// Looks up the current table, then English, then returns the key itself: T("Some.Key") with no
    /// entry gives "Some.Key".
    /// </summary>
    public static string T(string key) =>
        _current.TryGetValue(key, out string? text) || Load(FallbackCode).TryGetValue(key, out text)
            ? text
            : key;

    /// <summary>
    /// Follows string.Format rules: literal braces in a text must be doubled, and a missing key
    /// formats the key.
    /// </summary>
    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);

    public static void SetLanguage(string code)
    {
        LanguageOption option = Languages.FirstOrDefault(language => language.Code == code)
            ?? throw new ArgumentException($"Unknown language '{code}'.", nameof(code));
        CurrentOption = option;
        _current = Load(option.Code);
        LanguageChanged?.Invoke(null, EventArgs.Empty);
        // Runs after LanguageChanged, so listeners see the new table before the view models
        // refresh.
        ObservableObject.RefreshAllAfterLanguageChange();
    }

    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        // T can run on any thread, so the cache is read and filled under this lock.
        lock (Tables)
        {
            if (Tables.TryGetValue(code, out IReadOnlyDictionary<string, string>? table))
                return table;

            using Stream? stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"ControllerMapper.Localization.Strings.{code}.json");
            // A missing resource caches an empty table, so later lookups fall back without reading
            // the assembly again.
            table = stream is null
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
            Tables[code] = table;
            return table;
        }
    }
}
