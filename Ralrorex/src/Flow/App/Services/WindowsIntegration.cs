using System.Security.Cryptography;
using System.Text;
using Ralrorex.Shared;

namespace Ralrorex.Flow.App.Services;

/// <summary>
/// Keeps secrets such as API keys in the settings files encrypted for the current Windows user
/// (DPAPI), so the files are useless on another account or machine.
/// </summary>
public static class WindowsIntegration
{
    public static string Protect(string plain) =>
        string.IsNullOrEmpty(plain) ? string.Empty
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    /// <summary>The secret back, or "" when it cannot be decrypted here (another user, another PC, damaged).</summary>
    public static string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return string.Empty;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            Log.Warn("A stored key could not be decrypted; it has to be entered again", ex);
            return string.Empty;
        }
    }
}
