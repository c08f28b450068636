using Ralrorex.Shared;

namespace Ralrorex.Image.App.UI;

/// <summary>One thing a picture job needs installed (the engine, a model): its size, whether it is there, and
/// its download, which keeps the error instead of throwing.</summary>
internal sealed class SetupRow(string name, string description, long bytes, Func<bool> installed,
    Func<IProgress<(long Done, long Total)>, CancellationToken, Task> install) : ObservableObject
{
    private bool _installed = installed();
    private bool _busy;

    public string Name { get; } = name;
    public string Description { get; } = description;
    public long Bytes { get; } = bytes;
    public bool Installed { get => _installed; private set => Set(ref _installed, value); }
    public string? Error { get; private set; }

    public void Update() => Installed = installed();

    /// <summary>Downloads what is missing; false (with Error) when it failed or is already being fetched.</summary>
    public async Task<bool> InstallAsync()
    {
        Update();
        if (Installed) return true;
        if (_busy) return false;
        _busy = true;
        Error = null;
        try
        {
            await Task.Run(() => install(new Progress<(long Done, long Total)>(), CancellationToken.None));
            Update();
            return Installed;
        }
        catch (Exception ex)
        {
            Log.Error("Downloading " + Name + " failed", ex);
            Error = "The download of " + Name + " failed: " + ex.Message;
            return false;
        }
        finally { _busy = false; }
    }
}
