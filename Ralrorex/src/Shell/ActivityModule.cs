namespace Ralrorex.Shell;

/// <summary>Which module an activity belongs to.</summary>
internal enum ActivityModule
{
    Flow,
    Snap,
    Write,
}
