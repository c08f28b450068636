using System.Runtime.InteropServices;
using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Flow.Engines;

/// <summary>
/// The in-process speech engine. Two calls run a recognition: <c>transcribe_open</c> to load the
/// model and <c>transcribe_run</c> over 16 kHz mono samples. Everything returned is a C string
/// inside a session or model that stays alive, so it is read and copied straight away.
///
/// Before each run, the size of the parameter block is compared with the one the native library
/// asks for, and a library that expects a different block is refused.
/// </summary>
public sealed class TranscribeCppBackend : IAsrBackend
{
    // The parameter block handed to transcribe_run. If the block's fields move, this struct must
    // move with them, and transcribe_abi_struct_size is there to notice when it no longer fits.
    [StructLayout(LayoutKind.Sequential)]
    private struct RunParams
    {
        public ulong struct_size;
        public int task;
        public int timestamps;
        public int pnc;
        public int itn;
        public int diarize;
        public nint language;
        public nint target_language;
        public byte keep_special_tags;
        public nint family;
        public int spec_k_drafts;
        public nint vocabulary;
        public int n_vocabulary;
        public nint prompt;
        public nint prefix;
    }

    private const string Lib = "transcribe";
    private static string? _directory;
    private static bool _initialised;
    private nint _session;

    /// <summary>
    /// Loads the native library from the directory given to <see cref="Initialise"/> rather than
    /// letting the loader look for it by bare name.
    /// </summary>
    private static nint Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? path)
    {
        // Returning zero hands the lookup back to the default loader, which happens for any other
        // library name and for any load before Initialise has set the directory.
        if (name != Lib || _directory == null)
        {
            return nint.Zero;
        }

        string file = OperatingSystem.IsWindows()
            ? "transcribe.dll"
            : (OperatingSystem.IsMacOS() ? "libtranscribe.dylib" : "libtranscribe.so");
        return NativeLibrary.Load(Path.Combine(_directory, file));
    }

    /// <summary>Load the runtime backend modules from a directory. Call once before the first <see cref="Load"/>.</summary>
    public static void Initialise(string directory)
    {
        // A second call changes nothing: the directory and resolver stay as first given, because
        // the resolver can only be set once per assembly.
        if (_initialised)
        {
            return;
        }

        _directory = directory;
        // The resolver has to be in place before the first native call below, or that call would
        // look for the library by bare name.
        NativeLibrary.SetDllImportResolver(typeof(TranscribeCppBackend).Assembly, Resolve);
        int status = transcribe_init_backends(directory);
        if (status != 0)
        {
            throw new InvalidOperationException("The speech engine found no usable processor or graphics card: " + StatusText(status));
        }

        // The flag is set only after the backends report success, so a failed call can be retried
        // with another directory.
        _initialised = true;
    }

    public unsafe string Load(string modelPath)
    {
        if (!_initialised)
        {
            throw new InvalidOperationException("The speech engine is not initialised.");
        }

        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("The speech model file was not found.", modelPath);
        }

        nint session;
        int status = transcribe_open(modelPath, nint.Zero, nint.Zero, &session);
        if (status != 0)
        {
            throw new InvalidOperationException("The speech model could not be loaded: " + StatusText(status));
        }

        // A session already held is freed before the new one takes its place.
        if (_session != nint.Zero)
        {
            transcribe_session_free(_session);
        }

        _session = session;

        nint model = transcribe_get_model(session);
        // Both strings live inside the model and are copied into managed text at once.
        return Marshal.PtrToStringUTF8(transcribe_model_arch_string(model)) + " on " + Marshal.PtrToStringUTF8(transcribe_model_backend(model));
    }

    public unsafe (string Text, string? Language) Run(float[] samples, string? language, IReadOnlyList<string> vocabulary, string? prompt)
    {
        if (_session == nint.Zero)
        {
            throw new InvalidOperationException("No model is loaded.");
        }

        // The run-parameter block carries the language, vocabulary and prompt strings as pointers.
        // If the native library expects a different size, its fields would sit at the wrong offsets.
        nuint expected = transcribe_abi_struct_size(2);
        // sizeof(RunParams) follows the field order above, so adding, removing or reordering a
        // field changes it and makes this check refuse every run until the native side agrees.
        if (expected != (nuint)sizeof(RunParams))
        {
            throw new InvalidOperationException(
                $"This speech engine version is not supported (run params {expected} bytes, expected {sizeof(RunParams)}).");
        }

        List<nint> strings = new List<nint>();
        try
        {
            // Blank entries are dropped and at most 100 words are passed; an empty list leaves the
            // array pointer zero with a count of 0.
            List<string> biasing = vocabulary.Where(w => !string.IsNullOrWhiteSpace(w)).Take(100).ToList();
            // The array holds one native pointer per word, for example 8 bytes each on a 64-bit
            // process, so 100 words take 800 bytes.
            nint biasArray = biasing.Count == 0 ? nint.Zero : Marshal.AllocCoTaskMem(nint.Size * biasing.Count);
            RunParams p;
            // The native init fills in defaults and struct_size first; only the fields set below
            // differ from them.
            transcribe_run_params_init(&p);
            p.task = 0;             // transcribe
            p.timestamps = 0;
            p.language = Utf8Arg(language, ref strings);        // null or empty = auto-detect
            p.vocabulary = biasArray;
            p.n_vocabulary = biasing.Count;
            p.prompt = Utf8Arg(prompt, ref strings);

            for (int k = 0; k < biasing.Count; k++)
            {
                Marshal.WriteIntPtr(biasArray, k * nint.Size, Utf8Arg(biasing[k], ref strings));
            }

            try
            {
                // The samples stay pinned only for the call; nothing after it reads the buffer.
                fixed (float* pcm = samples)
                {
                    int status = transcribe_run(_session, pcm, samples.Length, &p);
                    if (status != 0)
                    {
                        throw new InvalidOperationException("Speech recognition failed: " + StatusText(status));
                    }
                }

                // Text and language point into the session and change on the next run, so they are
                // copied before returning.
                string? text = Marshal.PtrToStringUTF8(transcribe_full_text(_session));
                string? detected = Marshal.PtrToStringUTF8(transcribe_detected_language(_session));
                // With no language detected, the requested language, or null, is reported instead.
                return (text?.Trim() ?? string.Empty, string.IsNullOrEmpty(detected) ? language : detected);
            }
            finally
            {
                if (biasArray != nint.Zero)
                {
                    Marshal.FreeCoTaskMem(biasArray);
                }
            }
        }
        finally
        {
            // Released once the parameter block has been handed to the run — holding the vocabulary
            // and prompt strings for the whole session would pin one conversation's content in memory.
            foreach (nint ptr in strings)
            {
                Marshal.FreeCoTaskMem(ptr);
            }
        }
    }

    /// <summary>
    /// Null and empty both give a zero pointer, which the run treats as unset; every real
    /// allocation is recorded so the outer finally frees it.
    /// </summary>
    private static nint Utf8Arg(string? s, ref List<nint> keep)
    {
        if (string.IsNullOrEmpty(s))
        {
            return nint.Zero;
        }

        nint ptr = Marshal.StringToCoTaskMemUTF8(s);
        keep.Add(ptr);
        return ptr;
    }

    private static string StatusText(int status) => Marshal.PtrToStringUTF8(transcribe_status_string(status)) ?? $"error {status}";

    /// <summary>
    /// Zeroing the handle makes a second Dispose do nothing and makes Run refuse with "No model is
    /// loaded."
    /// </summary>
    public void Dispose()
    {
        if (_session != nint.Zero)
        {
            transcribe_session_free(_session);
            _session = nint.Zero;
        }
    }

    // ---- native declarations ----

    [DllImport(Lib)]
    private static extern int transcribe_init_backends([MarshalAs(UnmanagedType.LPUTF8Str)] string dir);

    [DllImport(Lib)]
    private static extern unsafe int transcribe_open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint loadParams, nint sessionParams, nint* session);

    [DllImport(Lib)]
    private static extern void transcribe_session_free(nint session);

    [DllImport(Lib)]
    private static extern nint transcribe_get_model(nint session);

    [DllImport(Lib)]
    private static extern nint transcribe_model_arch_string(nint model);

    [DllImport(Lib)]
    private static extern nint transcribe_model_backend(nint model);

    [DllImport(Lib)]
    private static extern nuint transcribe_abi_struct_size(int which);          // 2 = run params

    [DllImport(Lib)]
    private static extern unsafe void transcribe_run_params_init(RunParams* p);

    [DllImport(Lib)]
    private static extern unsafe int transcribe_run(nint session, float* pcm, int samples, RunParams* p);

    [DllImport(Lib)]
    private static extern nint transcribe_full_text(nint session);

    [DllImport(Lib)]
    private static extern nint transcribe_detected_language(nint session);

    [DllImport(Lib)]
    private static extern nint transcribe_status_string(int status);
}
