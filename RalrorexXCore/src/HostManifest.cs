using System.Text.Json.Nodes;

namespace Ralrorex.X.Core;

/// <summary>
/// The native-messaging host manifest that tells Chrome, Edge and Brave to start Ralrorex.exe for
/// the Ralrorex X extension, and the per-user registry keys that point each browser at it.
/// </summary>
public static class HostManifest
{
    /// <summary>The extension's id, fixed by the "key" in its manifest.json.</summary>
    public const string ExtensionId = "clenippejdknmmjeiickkblpcombaonh";

    public static string Build(string exePath) => new JsonObject
    {
        ["name"] = Relay.HostName,
        ["description"] = "Ralrorex X",
        ["path"] = exePath,
        ["type"] = "stdio",
        ["allowed_origins"] = new JsonArray($"chrome-extension://{ExtensionId}/"),
    }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

    /// <summary>Under HKEY_CURRENT_USER, one key per browser.</summary>
    public static IEnumerable<string> RegistryKeys { get; } =
    [
        @"Software\Google\Chrome\NativeMessagingHosts\" + Relay.HostName,
        @"Software\Microsoft\Edge\NativeMessagingHosts\" + Relay.HostName,
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\" + Relay.HostName,
    ];
}
