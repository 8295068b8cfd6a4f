using System.IO;
using System.Reflection;

using ControllerMapper.FiveM;
using ControllerMapper.Mapping;
using ControllerMapper.Profiles;
using ControllerMapper.Services.Logging;

namespace ControllerMapper.Tests.FiveM;

/// <summary>
/// Drives the service the way its foreground watcher does, by handing it the focused process
/// name, against a profile manager and a mapper that only keep the active profile and the switch.
/// </summary>
public sealed class AutoActivationServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "cm-auto-" + Guid.NewGuid().ToString("N"));
    private readonly IProfileManager _profiles;
    private readonly IInputMapper _mapper;
    private string _activeProfile = "Default";
    private bool _mapperEnabled = true;
    private Exception? _activationFailure;

    public AutoActivationServiceTests()
    {
        // Fakes answer by member name, so a property is keyed by its getter's name.
        // ActivateProfile throws _activationFailure when one is set, leaving the active profile as
        // it was.
        _profiles = Fake.Create<IProfileManager>(new()
        {
            ["get_ActiveProfileName"] = _ => _activeProfile,
            ["GetProfiles"] = _ => new[] { "Default", "Racing", "Drift", "RP" }.Select(name => new ProfileInfo(name, name == _activeProfile)).ToList(),
            ["ActivateProfile"] = args => _activeProfile = _activationFailure is null ? (string)args[0]! : throw _activationFailure,
        });
        _mapper = Fake.Create<IInputMapper>(new()
        {
            ["get_IsEnabled"] = _ => _mapperEnabled,
            ["SetEnabled"] = args => _mapperEnabled = (bool)args[0]!,
        });
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Log and settings both live under _folder, so two services on the same folder share rules and
    /// switches.
    /// </summary>
    private AutoActivationService NewService() => new(_profiles, _mapper, new FileAppLogger(Path.Combine(_folder, "test.log")), _folder);

    [Fact]
    public void AddingARuleFromAPathKeepsTheBareProcessNameAndOneRulePerGame()
    {
        AutoActivationService service = NewService();

        // Folder and extension are dropped and the name keeps its first spelling. The second call
        // matches it despite the different case, so it replaces the profile but keeps the Id.
        GameProfileRule rule = service.AddRule(@"C:\Games\Racer\Racer.EXE", "Racing");
        GameProfileRule relinked = service.AddRule("racer.exe", "Drift");

        Assert.Equal("Racer", rule.ProcessName);
        Assert.Equal(new GameProfileRule(rule.Id, "Racer", "Drift"), relinked);
        Assert.Equal([relinked], service.Rules);
    }

    [Fact]
    public void AFocusedListedGameActivatesItsProfileOnceSwitchingIsOn()
    {
        AutoActivationService service = NewService();
        // The rule's profile is given in lower case, yet "Racing" gets activated: the name is
        // matched against the profile list whatever its case.
        GameProfileRule racer = service.AddRule("Racer", "racing");
        service.AddRule(@"D:\Games\Rally.exe", "RP");

        // While switching is off the focused process is only recorded; SetEnabled(true) then acts
        // on it, and the name keeps the caller's case.
        service.UpdateForeground("RACER");
        Assert.Equal("Default", _activeProfile);

        service.SetEnabled(true);
        Assert.Equal("Racing", _activeProfile);
        Assert.Equal(racer, service.ActiveRule);
        Assert.Equal("RACER", service.ForegroundProcessName);

        service.UpdateForeground("Rally");
        Assert.Equal("RP", _activeProfile);
    }

    [Fact]
    public void LeavingTheGamesWithDisableOutsideGamesTurnsTheMapperOffAndBackOn()
    {
        AutoActivationService service = NewService();
        service.AddRule("Racer", "Racing");
        service.SetEnabled(true);
        service.SetDisableMapperOutsideGames(true);

        service.UpdateForeground("Racer");
        Assert.True(_mapperEnabled);
        service.UpdateForeground("explorer");
        Assert.False(_mapperEnabled);
        Assert.Null(service.ActiveRule);
        service.UpdateForeground("Racer");
        Assert.True(_mapperEnabled);

        // A mapper the user turned off is not turned on by a game.
        _mapperEnabled = false;
        service.UpdateForeground("explorer");
        service.UpdateForeground("Racer");
        Assert.False(_mapperEnabled);

        // Switching the setting off gives back a mapper that the service turned off.
        _mapperEnabled = true;
        service.UpdateForeground("explorer");
        Assert.False(_mapperEnabled);
        service.SetDisableMapperOutsideGames(false);
        Assert.True(_mapperEnabled);
    }

    [Fact]
    public void RemovingARuleAndChangingItsProfile()
    {
        AutoActivationService service = NewService();
        GameProfileRule racer = service.AddRule("Racer", "Racing");
        GameProfileRule shooter = service.AddRule("Shooter", "Default");
        service.SetEnabled(true);
        service.UpdateForeground("Racer");

        // Changing the profile of the focused game's rule activates the new profile at once.
        service.SetRuleProfile(racer.Id, "Drift");
        service.RemoveRule(shooter.Id);

        Assert.Equal([racer with { ProfileName = "Drift" }], service.Rules);
        Assert.Equal("Drift", _activeProfile);
        // An id with no rule throws rather than being ignored.
        Assert.Throws<InvalidOperationException>(() => service.SetRuleProfile(shooter.Id, "Racing"));
    }

    [Fact]
    public void RulesAndSwitchesSurviveANewServiceOnTheSameFolder()
    {
        AutoActivationService service = NewService();
        GameProfileRule racer = service.AddRule("Racer", "Racing");
        service.SetEnabled(true);
        service.SetDisableMapperOutsideGames(true);

        AutoActivationService restarted = NewService();

        Assert.Equal([racer], restarted.Rules);
        Assert.True(restarted.IsEnabled);
        Assert.True(restarted.DisableMapperOutsideGames);
    }

    [Fact]
    public void BadInputThrowsAMessageAndAFailedSwitchShowsInTheStatus()
    {
        AutoActivationService service = NewService();
        // A path that ends in a separator has no process name. The refusal must carry a non-blank
        // message.
        Assert.False(string.IsNullOrWhiteSpace(Assert.Throws<ArgumentException>(() => service.AddRule(@"C:\Games\", "Racing")).Message));
        Assert.Throws<ArgumentException>(() => service.AddRule("Racer", " "));
        // Neither refused call leaves a rule behind.
        Assert.Empty(service.Rules);

        service.AddRule("Racer", "Racing");
        service.SetEnabled(true);
        _activationFailure = new InvalidOperationException("profile is gone");
        service.UpdateForeground("Racer");

        // The failed activation leaves the profile as it was. The exception ends up in
        // StatusMessage instead of escaping UpdateForeground.
        Assert.Equal("Default", _activeProfile);
        Assert.Contains("profile is gone", service.StatusMessage);
    }

    /// <summary>An interface whose members answer from a table, or with default values.</summary>
    public class Fake : DispatchProxy
    {
        private Dictionary<string, Func<object?[], object?>> _answers = [];

        public static T Create<T>(Dictionary<string, Func<object?[], object?>> answers)
            where T : class
        {
            // DispatchProxy builds the proxy itself, so the table can only be set after creation.
            // T must be an interface.
            T fake = Create<T, Fake>();
            ((Fake)(object)fake)._answers = answers;
            return fake;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // args can be null for a member without parameters; answers always get an array.
            if (_answers.TryGetValue(method!.Name, out Func<object?[], object?>? answer))
                return answer(args ?? []);
            // Unlisted members give the type's default: zero or false for value types, null for
            // references and void.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
