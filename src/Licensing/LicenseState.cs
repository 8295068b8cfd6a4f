namespace ControllerMapper.Licensing;

/// <summary>Aggregate licence state, as the licence page shows it.</summary>
public enum LicenseState
{
    /// <summary>This build has no store, product or signing key, so licensing is off.</summary>
    NotConfigured,

    /// <summary>No Pro licence: no key, or a key the server refused.</summary>
    Free,

    /// <summary>A call to the licence server is running.</summary>
    Checking,

    /// <summary>The server confirmed the key and its signed answer was verified: Pro.</summary>
    Active,

    /// <summary>The server cannot be reached, but the last verified check is within the offline grace: still Pro.</summary>
    ActiveOffline,

    /// <summary>A stored key the server no longer honours, because it expired or was disabled.</summary>
    Ended,
}
