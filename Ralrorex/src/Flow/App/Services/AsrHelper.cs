using Ralrorex.Flow.Core.Speech;
using Ralrorex.Flow.Engines;

namespace Ralrorex.Flow.App.Services;

/// <summary>
/// The copy of Ralrorex that holds the transcription engine in its own process.
/// When Ralrorex starts the helper it is this executable in this mode.
/// </summary>
internal static class AsrHelper
{
    public const string Switch = "--asr-host";

    /// <summary>
    /// Exactly two arguments, the switch and the engine directory, select helper mode.
    /// </summary>
    public static bool IsHelperCommand(string[] args) => args.Length == 2 && args[0] == Switch;

    public static int Run(string[] args)
    {
        try
        {
            // The engine directory is loaded before standard input and output are opened to serve
            // requests.
            TranscribeCppBackend.Initialise(args[1]);
            using Stream input = Console.OpenStandardInput();
            using Stream output = Console.OpenStandardOutput();
            AsrProtocol.Serve(input, output, () => new TranscribeCppBackend());
            return 0;
        }
        catch (Exception error)
        {
            // Errors go to standard error with a non-zero exit code, because standard output
            // carries the protocol.
            Console.Error.WriteLine($"error: {error.Message}");
            return 1;
        }
    }
}
