/*
 * Immutable records pairing raw values with preformatted display strings for list views; process
 * items look up their icon through IconCache on each read.
 */
using Ralrorex.Monitor.App.Services;
using Ralrorex.Monitor.Core.Sessions;

namespace Ralrorex.Monitor.App.ViewModels;

public sealed record Option<T>( T Value, string Label );

public sealed record SessionRow(
    SessionInfo Info,
    string Started,
    string Duration,
    string Samples );

public sealed record StatRow(
    string Metric, string Min, string Average, string Max, string PeakAt );

public sealed record ProcessItem(
    int Pid, string Name, long RamBytes, string Ram, int Instances, string Path )
{
    /// <summary>
    /// Computed per access with no backing field, so the icon is never part of record equality or
    /// copies.
    /// </summary>
    public System.Windows.Media.ImageSource? Icon => IconCache.Get( Path );
}
