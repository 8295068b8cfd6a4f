using System.IO;
using System.Text.RegularExpressions;

using ControllerMapper.Core.Mvvm;
using ControllerMapper.Localization;

namespace ControllerMapper.Tests.Localization;

/// <summary>A language change refreshes every live view model, so these run apart from the other tests.</summary>
[CollectionDefinition(nameof(LocalizerTests), DisableParallelization = true)]
[Collection(nameof(LocalizerTests))]
public sealed class LocalizerTests
{
    /// <summary>
    /// Every Localizer.T or Localizer.F call in src with a literal key must find that key in the
    /// table.
    /// </summary>
    [Fact]
    public void EveryKeyTheSourcePassesIsInTheTable()
    {
        string src = Path.Combine(RepositoryRoot(), "src");
        // Only literal keys as the first argument match; a key built at run time is not checked
        // here.
        Regex call = new(@"Localizer\.[TF]\(\s*""([^""]+)""\s*[,)]");
        List<string> missing = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(path => call.Matches(File.ReadAllText(path)).Select(match => match.Groups[1].Value))
            .Distinct()
            .Where(key => Localizer.T(key) == key)
            .ToList();

        Assert.Empty(missing);
    }

    [Fact]
    public void FormatsArgumentsAndAnnouncesALanguageChange()
    {
        Assert.Equal(string.Format(Localizer.T("Home.ControllersConnected"), 3), Localizer.F("Home.ControllersConnected", 3));
        Assert.Contains("3", Localizer.F("Home.ControllersConnected", 3));

        int changes = 0;
        // The probe must exist before the switch, since only live view models get refreshed.
        Probe probe = new();
        EventHandler handler = (_, _) => changes++;
        Localizer.LanguageChanged += handler;
        try
        {
            Localizer.SetLanguage(Localizer.Languages[0].Code);
        }
        finally
        {
            // The handler comes off in finally so a failed switch does not leave it on the static
            // event for later tests.
            Localizer.LanguageChanged -= handler;
        }

        Assert.Equal(1, changes);
        Assert.True(probe.Refreshed);
        Assert.Equal(Localizer.Languages[0], Localizer.CurrentOption);
    }

    internal static string RepositoryRoot()
    {
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        // Walks up from the test output folder until a folder holds src/ControllerMapper.csproj.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "src", "ControllerMapper.csproj")))
            directory = directory.Parent;
        return directory?.FullName ?? throw new DirectoryNotFoundException("The repository root was not found.");
    }

    private sealed class Probe : ObservableObject
    {
        public bool Refreshed { get; private set; }

        protected internal override void RefreshAfterLanguageChange()
        {
            Refreshed = true;
            base.RefreshAfterLanguageChange();
        }
    }
}
