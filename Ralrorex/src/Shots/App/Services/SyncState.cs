namespace Ralrorex.Shots.App.Services;

/// <summary>Where sync stands.</summary>
public enum SyncState
{
    /// <summary>Turned off, or there's nothing to sync to yet.</summary>
    Off,

    /// <summary>Logging in or syncing.</summary>
    Working,

    /// <summary>Everything is in sync.</summary>
    Ok,

    /// <summary>The server can't be reached.</summary>
    Offline,

    /// <summary>The server rejected the account; the user must log in again.</summary>
    LoginNeeded,
}
