namespace ControllerMapper.Profiles;

/// <summary>
/// The stored profiles, each a whole mapper configuration, and the one the mapper runs now.
/// Failures throw exceptions whose messages are shown to the user as they are. The events may
/// be raised on any thread.
/// </summary>
public interface IProfileManager
{
    /// <summary>Raised when a profile is added, renamed or removed.</summary>
    event EventHandler? ProfilesChanged;

    /// <summary>Raised when another profile becomes active, or the active one is renamed.</summary>
    event EventHandler? ActiveProfileChanged;

    string ActiveProfileName { get; }

    /// <summary>Every profile in list order; exactly one of them is active.</summary>
    IReadOnlyList<ProfileInfo> GetProfiles();

    /// <summary>Applies the named profile to the mapper and remembers it as the active one.</summary>
    void ActivateProfile(string name);

    /// <summary>Adds a profile with the default configuration and makes it active.</summary>
    void CreateProfile(string name);

    /// <summary>Adds a copy of a profile under a new name and makes the copy active.</summary>
    void DuplicateProfile(string sourceName, string newName);

    void RenameProfile(string oldName, string newName);

    /// <summary>Removes a profile; the last one cannot be removed.</summary>
    void DeleteProfile(string name);

    /// <summary>Adds the profile stored in a file, under a free name, and makes it active.</summary>
    void ImportProfile(string filePath);

    /// <summary>Writes a profile to a file that <see cref="ImportProfile"/> can read.</summary>
    void ExportProfile(string name, string filePath);
}
