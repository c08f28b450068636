using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.Dictionary;

/// <summary>
/// One dictionary row: the term as it must be written, and the forms speech recognition writes
/// instead (comma-separated). The column order is the grid's: Enabled, Written, Heard.
/// </summary>
public sealed class DictionaryEntry : ObservableObject
{
    private bool _enabled = true;
    private string _written = string.Empty;
    private string _heard = string.Empty;

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

    /// <summary>The correct spelling; also fed to recognition as vocabulary.</summary>
    public string Written { get => _written; set => Set(ref _written, value ?? string.Empty); }

    /// <summary>Misheard forms that become <see cref="Written"/>, separated by commas.</summary>
    public string Heard { get => _heard; set => Set(ref _heard, value ?? string.Empty); }
}
