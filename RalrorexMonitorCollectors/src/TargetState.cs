namespace Ralrorex.Monitor.Collectors;

/// <summary>Where the watched program stands. "No target" is one state: the view model's
/// NotRunning is the engine's None.</summary>
public enum TargetState { None, Waiting, Running, Exited, AccessDenied, NotRunning = None }
