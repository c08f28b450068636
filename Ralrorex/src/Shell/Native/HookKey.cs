namespace Ralrorex.Shell.Native;

/// <summary>
/// One low-level keyboard event.
/// </summary>
internal readonly record struct HookKey(int Vk, bool Down, bool Injected);
