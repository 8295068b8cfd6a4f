using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using ControllerMapper.Services.Logging;

namespace ControllerMapper.Profiles;

/// <summary>
/// Keeps each profile as a <see cref="MapperProfile"/> JSON file, by default under
/// %LocalAppData%\NebulaControllerMapper\Profiles, with the active profile's name in active.txt
/// beside them. The active profile is applied to the mapper, and every change the mapper reports
/// is saved back into it. A first run starts with one default profile.
/// </summary>
public sealed class ProfileManager : IProfileManager, IDisposable
{
    private const int CurrentVersion = 1;
    private const string ActiveFileName = "active.txt";

    /// <summary>
    /// Enums are written by name, and only stored data is written: properties computed from
    /// others (display texts, IsValid and the like) are left out. A profile must hold the
    /// members its constructor requires.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    foreach (var property in info.Properties.Where(p => p.Set is null && p.AssociatedParameter is null).ToList())
                    {
                        info.Properties.Remove(property);
                    }

                    if (info.Type == typeof(MapperProfile))
                    {
                        foreach (var property in info.Properties.Where(p => p.AssociatedParameter is { HasDefaultValue: false }))
                        {
                            property.IsRequired = true;
                        }
                    }
                },
            },
        },
    };

    private static readonly char[] InvalidFileNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    private readonly IInputMapper _mapper;
    private readonly IAppLogger _logger;
    private readonly string _directory;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _profiles = new(StringComparer.OrdinalIgnoreCase);
    private Entry _active;
    private bool _applying;
    private bool _disposed;

    /// <param name="directory">The profile folder; null uses the app's folder under %LocalAppData%.</param>
    public ProfileManager(IInputMapper mapper, IAppLogger logger, string? directory = null)
    {
        _mapper = mapper;
        _logger = logger;
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NebulaControllerMapper",
            "Profiles");
        Directory.CreateDirectory(_directory);

        foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            try
            {
                if (Read(path) is { } profile && !_profiles.ContainsKey(profile.Name.Trim()))
                {
                    _profiles.Add(profile.Name.Trim(), new Entry(profile with { Name = profile.Name.Trim() }, path));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // A damaged file is skipped so the other profiles still load.
                _logger.Error($"Profile file {path} could not be read.", ex);
            }
        }

        if (_profiles.Count == 0)
        {
            var name = Localizer.T("Profiles.FirstName");
            var entry = new Entry(Blank(name), FilePathFor(name));
            Save(entry);
            _profiles.Add(name, entry);
        }

        var remembered = ReadActiveName();
        _active = remembered is not null && _profiles.TryGetValue(remembered, out var last) ? last : Ordered().First();
        ActivateLocked(_active);
        _mapper.MappingsChanged += OnMappingsChanged;
    }

    public event EventHandler? ProfilesChanged;

    public event EventHandler? ActiveProfileChanged;

    public string ActiveProfileName
    {
        get
        {
            lock (_gate)
            {
                return _active.Profile.Name;
            }
        }
    }

    public IReadOnlyList<ProfileInfo> GetProfiles()
    {
        lock (_gate)
        {
            return Ordered().Select(entry => new ProfileInfo(entry.Profile.Name, ReferenceEquals(entry, _active))).ToArray();
        }
    }

    public void ActivateProfile(string name)
    {
        lock (_gate)
        {
            var entry = Find(name);
            if (ReferenceEquals(entry, _active))
            {
                return;
            }

            ActivateLocked(entry);
        }

        ActiveProfileChanged?.Invoke(this, EventArgs.Empty);
    }

    public void CreateProfile(string name)
    {
        lock (_gate)
        {
            name = FreeName(name);
            AddAndActivateLocked(Blank(name));
        }

        RaiseBoth();
    }

    public void DuplicateProfile(string sourceName, string newName)
    {
        lock (_gate)
        {
            var source = Find(sourceName);
            newName = FreeName(newName);
            AddAndActivateLocked(source.Profile with { Name = newName });
        }

        RaiseBoth();
    }

    public void RenameProfile(string oldName, string newName)
    {
        bool renamedActive;
        lock (_gate)
        {
            var entry = Find(oldName);
            newName = CheckedName(newName);
            if (newName == entry.Profile.Name)
            {
                return;
            }

            // Only a change of case may keep a name another profile does not already have.
            if (_profiles.TryGetValue(newName, out var other) && !ReferenceEquals(other, entry))
            {
                throw new InvalidOperationException(Localizer.F("Profiles.Error.NameTaken", newName));
            }

            var oldPath = entry.FilePath;
            _profiles.Remove(entry.Profile.Name);
            entry.Profile = entry.Profile with { Name = newName };
            entry.FilePath = FilePathFor(newName, oldPath);
            _profiles.Add(newName, entry);
            Save(entry);
            if (!string.Equals(oldPath, entry.FilePath, StringComparison.Ordinal))
            {
                File.Delete(oldPath);
            }

            renamedActive = ReferenceEquals(entry, _active);
            if (renamedActive)
            {
                WriteActiveName();
            }
        }

        ProfilesChanged?.Invoke(this, EventArgs.Empty);
        if (renamedActive)
        {
            ActiveProfileChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void DeleteProfile(string name)
    {
        bool deletedActive;
        lock (_gate)
        {
            var entry = Find(name);
            if (_profiles.Count == 1)
            {
                throw new InvalidOperationException(Localizer.T("Profiles.Error.LastProfile"));
            }

            File.Delete(entry.FilePath);
            _profiles.Remove(entry.Profile.Name);
            // Deleting the active profile moves to the first one left in the list.
            deletedActive = ReferenceEquals(entry, _active);
            if (deletedActive)
            {
                ActivateLocked(Ordered().First());
            }
        }

        ProfilesChanged?.Invoke(this, EventArgs.Empty);
        if (deletedActive)
        {
            ActiveProfileChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ImportProfile(string filePath)
    {
        MapperProfile? profile;
        try
        {
            profile = Read(filePath);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(Localizer.F("Profiles.Error.ImportInvalid", Path.GetFileName(filePath)), ex);
        }

        if (profile is null)
        {
            throw new InvalidDataException(Localizer.F("Profiles.Error.ImportInvalid", Path.GetFileName(filePath)));
        }

        lock (_gate)
        {
            // An imported name already in use gets a number, "Name (2)", rather than failing.
            var name = string.IsNullOrWhiteSpace(profile.Name) ? Path.GetFileNameWithoutExtension(filePath).Trim() : profile.Name.Trim();
            if (name.Length == 0)
            {
                name = Localizer.T("Profiles.DefaultName");
            }

            var baseName = name;
            for (var number = 2; _profiles.ContainsKey(name); number++)
            {
                name = $"{baseName} ({number})";
            }

            AddAndActivateLocked(profile with { Version = CurrentVersion, Name = name });
        }

        RaiseBoth();
    }

    public void ExportProfile(string name, string filePath)
    {
        MapperProfile profile;
        lock (_gate)
        {
            profile = Find(name).Profile;
        }

        File.WriteAllText(filePath, JsonSerializer.Serialize(profile, JsonOptions));
    }

    /// <summary>Stops saving the mapper's changes; the mapper keeps its configuration.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _mapper.MappingsChanged -= OnMappingsChanged;
        }
    }

    private void OnMappingsChanged(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            // The mapper's own events while a profile is applied are not changes to save.
            if (_applying || _disposed)
            {
                return;
            }

            _active.Profile = Capture(_active.Profile.Name);
            try
            {
                Save(_active);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The change stays in memory and is written with the next one.
                _logger.Error($"Profile {_active.Profile.Name} could not be saved.", ex);
            }
        }
    }

    private void AddAndActivateLocked(MapperProfile profile)
    {
        var entry = new Entry(profile, FilePathFor(profile.Name));
        _profiles.Add(profile.Name, entry);
        ActivateLocked(entry);
        // The profile is kept as the mapper holds it after applying, so the file matches what runs.
        entry.Profile = Capture(profile.Name);
        Save(entry);
    }

    private void ActivateLocked(Entry entry)
    {
        _applying = true;
        try
        {
            Apply(entry.Profile);
        }
        finally
        {
            _applying = false;
        }

        _active = entry;
        WriteActiveName();
        _logger.Information($"Profile {entry.Profile.Name} activated.");
    }

    /// <summary>
    /// Sets every part of the profile on the mapper; a part the profile leaves out gets the
    /// mapper's default, so nothing of the previous profile stays behind.
    /// </summary>
    private void Apply(MapperProfile profile)
    {
        foreach (var button in ControllerInputCatalog.Buttons)
        {
            var output = profile.Mappings.Where(mapping => mapping.Input == button).Select(mapping => mapping.Output)
                .DefaultIfEmpty(MappingOutput.Disabled).First();
            _mapper.SetMapping(button, output);
        }

        _mapper.SetLeftStickKeyboardMapping(profile.LeftStickKeyboard);
        _mapper.SetRightStickMouseMapping(profile.RightStickMouse);
        _mapper.SetRightStickKeyboardMapping(profile.RightStickKeyboard ?? StickKeyboardMapping.RightStickDefault);
        _mapper.SetTriggerMappings(profile.LeftTriggerMapping ?? TriggerMapping.Default, profile.RightTriggerMapping ?? TriggerMapping.Default);
        _mapper.SetAdvancedMappings(
            profile.ComboMappings ?? [],
            profile.KeySequenceMappings ?? [],
            profile.ButtonGestureMappings?.OfType<ButtonGestureMapping>() ?? []);
        _mapper.SetMacros(profile.Macros ?? []);
        _mapper.SetShiftLayers(profile.ShiftLayers ?? []);
        _mapper.SetRadialMenus(profile.RadialMenus ?? []);
        _mapper.SetGyroMapping(profile.Gyro ?? GyroMapping.Default);
        _mapper.SetKeyboardMouseMappings(profile.KeyboardMouseMappings ?? []);
        _mapper.SetMouseStickMapping(profile.MouseStick ?? MouseStickMapping.Default);
        _mapper.SetCrosshair(profile.Crosshair ?? CrosshairSettings.Default);
        _mapper.SetVirtualControllerType(profile.VirtualController);
    }

    private MapperProfile Capture(string name) => new(
        CurrentVersion,
        name,
        _mapper.GetMappings().ToArray(),
        _mapper.GetLeftStickKeyboardMapping(),
        _mapper.GetRightStickMouseMapping(),
        _mapper.GetComboMappings().ToArray(),
        _mapper.GetKeySequenceMappings().ToArray(),
        _mapper.GetLeftTriggerMapping(),
        _mapper.GetRightTriggerMapping(),
        _mapper.GetButtonGestureMappings().ToArray(),
        _mapper.GetRightStickKeyboardMapping(),
        _mapper.GetVirtualControllerType(),
        _mapper.GetShiftLayers().ToArray(),
        _mapper.GetMacros().ToArray(),
        _mapper.GetGyroMapping(),
        _mapper.GetKeyboardMouseMappings().ToArray(),
        _mapper.GetMouseStickMapping(),
        _mapper.GetCrosshair(),
        _mapper.GetRadialMenus().ToArray());

    /// <summary>The configuration of a new profile: every button off, every part at its default.</summary>
    private static MapperProfile Blank(string name) => new(
        CurrentVersion,
        name,
        ControllerInputCatalog.Buttons.Select(button => new ControllerMapping(button, MappingOutput.Disabled)).ToArray(),
        StickKeyboardMapping.Default,
        StickMouseMapping.Default);

    /// <summary>Reads a profile file; null when its JSON leaves the name or the mappings null.</summary>
    private static MapperProfile? Read(string path)
    {
        var profile = JsonSerializer.Deserialize<MapperProfile>(File.ReadAllText(path), JsonOptions);
        return profile is { Name: not null, Mappings: not null } ? profile : null;
    }

    private static void Save(Entry entry)
    {
        // Written beside the file and then moved over it, so a failed write leaves the old file.
        var temporary = entry.FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(entry.Profile, JsonOptions));
        File.Move(temporary, entry.FilePath, overwrite: true);
    }

    private string? ReadActiveName()
    {
        var path = Path.Combine(_directory, ActiveFileName);
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error("The active profile could not be read.", ex);
            return null;
        }
    }

    private void WriteActiveName()
    {
        try
        {
            File.WriteAllText(Path.Combine(_directory, ActiveFileName), _active.Profile.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error("The active profile could not be remembered.", ex);
        }
    }

    private IEnumerable<Entry> Ordered() => _profiles.Values.OrderBy(entry => entry.Profile.Name, StringComparer.OrdinalIgnoreCase);

    private Entry Find(string name) =>
        _profiles.TryGetValue(name?.Trim() ?? string.Empty, out var entry)
            ? entry
            : throw new InvalidOperationException(Localizer.F("Profiles.Error.NotFound", name));

    private static string CheckedName(string name)
    {
        name = name?.Trim() ?? string.Empty;
        return name.Length > 0 ? name : throw new ArgumentException(Localizer.T("Profiles.Error.NameEmpty"));
    }

    /// <summary>The trimmed name, when no other profile has it in any case.</summary>
    private string FreeName(string name)
    {
        name = CheckedName(name);
        return _profiles.ContainsKey(name)
            ? throw new InvalidOperationException(Localizer.F("Profiles.Error.NameTaken", name))
            : name;
    }

    /// <summary>
    /// A file in the profile folder named after the profile, with characters Windows refuses in
    /// file names replaced, and numbered when another file has that name already.
    /// </summary>
    private string FilePathFor(string name, string? currentPath = null)
    {
        var stem = new string(name.Select(c => char.IsControl(c) || InvalidFileNameChars.Contains(c) ? '_' : c).ToArray());
        var path = Path.Combine(_directory, stem + ".json");
        for (var number = 2; IsTaken(path, currentPath); number++)
        {
            path = Path.Combine(_directory, $"{stem} ({number}).json");
        }

        // A rename that changes only the case keeps its file, which Windows sees as the same one.
        return string.Equals(path, currentPath, StringComparison.OrdinalIgnoreCase) ? currentPath! : path;
    }

    private bool IsTaken(string path, string? currentPath) =>
        !string.Equals(path, currentPath, StringComparison.OrdinalIgnoreCase)
        && (File.Exists(path) || _profiles.Values.Any(entry => string.Equals(entry.FilePath, path, StringComparison.OrdinalIgnoreCase)));

    private void RaiseBoth()
    {
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
        ActiveProfileChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Entry(MapperProfile profile, string filePath)
    {
        public MapperProfile Profile { get; set; } = profile;

        public string FilePath { get; set; } = filePath;
    }
}
