namespace Ralrorex.Snap.App.UI;

/// <summary>Where the overlay's result goes.</summary>
internal enum OverlayOutput
{
    Copy,
    Save,
    ImageAi,
    Chat,
}
