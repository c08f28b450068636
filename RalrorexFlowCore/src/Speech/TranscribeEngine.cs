namespace Ralrorex.Flow.Core.Speech;

/// <summary>
/// Where the transcribe.cpp engine comes from: one wheel, which works out to about 18 MB.
/// </summary>
public static class TranscribeEngine
{
    /// <summary>
    /// Appears in the wheel file name inside WindowsUrl. A new version needs a new URL, byte count
    /// and SHA-256 together.
    /// </summary>
    public const string Version = "0.4.1";

    /// <summary>SHA-256 of the Windows wheel.</summary>
    public const string WindowsSha256 =
        "ed0df2783c70c08eca406cbab5b79e2f0da3cac575cbc562b402b953fff508df";

    /// <summary>Exact size of the Windows wheel, in bytes.</summary>
    public const long WindowsBytes = 18_273_433;

    /// <summary>Download location of the Windows wheel.</summary>
    public const string WindowsUrl =
        $"https://files.pythonhosted.org/packages/b3/d9/41cbb7195f0fbcf3fea8675da8e597b3b2fc5b553a754120823c62d2f54a/transcribe_cpp_native-{Version}-py3-none-win_amd64.whl";

    /// <summary>Folder inside the wheel that holds the native libraries.</summary>
    public const string PackageFolder = "transcribe_cpp_native/_native/";
}
