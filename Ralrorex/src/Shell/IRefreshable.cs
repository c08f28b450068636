namespace Ralrorex.Shell;

/// <summary>Something that can show its current state again.</summary>
public interface IRefreshable
{
    void Refresh();
}
