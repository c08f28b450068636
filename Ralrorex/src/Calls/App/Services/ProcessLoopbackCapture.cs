/*
 * Opens a per-process loopback audio client through Windows' asynchronous activation API and reads
 * it on a background thread. StartRecording activates the client and initializes it for
 * event-driven shared loopback capture in the fixed 48 kHz format. It then starts a thread running
 * CaptureLoop, which drains packets each time Windows signals the shared event and raises
 * DataAvailable. StopRecording clears the running flag and wakes that thread; Dispose stops first
 * and only then releases the client and the event the thread uses.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Ralrorex.Calls.App.Services;

/// <summary>
/// Hears one Windows process and nothing else — it includes the process's
/// child processes, so a game's sound is heard too. Windows 10 2004 and newer
/// (build 19041). Uses Windows' process loopback capture and delivers the
/// sound as 48 kHz, 16-bit stereo.
/// </summary>
internal sealed partial class ProcessLoopbackCapture : IDisposable
{
    /// <summary>
    /// Passed to ActivateAudioInterfaceAsync in place of an audio endpoint ID; the process to hear
    /// travels in the activation parameters instead.
    /// </summary>
    const string ProcessLoopbackDevice = @"VAD\Process_Loopback";
    /// <summary>
    /// Interface ID asked of the activation; the object that comes back is cast to IAudioClient in
    /// Activate.
    /// </summary>
    static readonly Guid AudioClientIid =
        new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    readonly int _processId;
    AudioClient? _client;
    Thread? _thread;
    /// <summary>
    /// Volatile because StopRecording writes it on the caller's thread while CaptureLoop reads it
    /// on its own.
    /// </summary>
    volatile bool _running;
    AutoResetEvent? _event;

    /// <summary>
    /// BlockAlign is 4 bytes per frame, and AverageBytesPerSecond is 192000 (48000 frames times 4).
    /// </summary>
    public WaveFormat WaveFormat { get; } = new(48000, 16, 2);
    public ProcessLoopbackCapture(int processId)
    {
        _processId = processId;
    }
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public static bool IsSupported => Environment.OSVersion.Version.Build >= 19041;

    public void StartRecording()
    {
        if (!IsSupported)
            throw new NotSupportedException("Capturing one app needs Windows 10 version 2004 or newer.");

        _client = Activate(_processId);
        try
        {
            // 2_000_000 is the buffer duration in 100-nanosecond units, which is 200 ms.
            // AutoConvertPcm asks Windows to convert the process's mix into WaveFormat.
            _client.Initialize(
                AudioClientShareMode.Shared,
                AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.Loopback
                    | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                2_000_000, 0, WaveFormat, Guid.Empty);
        }
        catch (COMException)
        {
            // The first client is disposed and a new one is activated, rather than initializing
            // the same one again.
            _client.Dispose();
            // Some systems refuse the conversion flags; try again without them.
            _client = Activate(_processId);
            _client.Initialize(
                AudioClientShareMode.Shared,
                AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.Loopback,
                2_000_000, 0, WaveFormat, Guid.Empty);
        }
        _event = new AutoResetEvent(false);
        // The handle is registered before Start so that the first packet's signal wakes the
        // capture thread.
        _client.SetEventHandle(_event.SafeWaitHandle.DangerousGetHandle());
        _running = true;
        _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "Ralrorex app sound" };
        _client.Start();
        _thread.Start();
    }

    public void StopRecording()
    {
        _running = false;
        // Wakes a thread blocked in WaitOne at once, instead of after its 200 ms timeout.
        _event?.Set();
        // Handlers of DataAvailable and RecordingStopped run on the capture thread, and joining it
        // from there would wait on itself, so the join is skipped. After one second the thread is
        // left to end on its own.
        if (_thread is not null && _thread != Thread.CurrentThread)
            _thread.Join(1000);
        _thread = null;
    }

    public void Dispose()
    {
        // Stopping first lets CaptureLoop leave its loop before the client and event it uses are
        // disposed.
        StopRecording();
        _client?.Dispose();
        _client = null;
        _event?.Dispose();
        _event = null;
    }

    void CaptureLoop()
    {
        Exception? error = null;
        try
        {
            var capture = _client!.AudioCaptureClient;
            int frame = WaveFormat.BlockAlign;
            byte[] silence = new byte[WaveFormat.AverageBytesPerSecond];
            while (_running)
            {
                // The timeout makes the loop recheck _running even when no packet arrives.
                _event!.WaitOne(200);
                // Drains every queued packet on each wake, since one signal can stand for several
                // packets.
                while (_running && capture.GetNextPacketSize() > 0)
                {
                    IntPtr data = capture.GetBuffer(out int frames, out AudioClientBufferFlags flags);
                    // For example, 480 frames give 1920 bytes; the array grows only when a packet
                    // is larger than any before it.
                    int bytes = frames * frame;
                    if (bytes > silence.Length)
                        silence = new byte[bytes];
                    if ((flags & AudioClientBufferFlags.Silent) != 0)
                        Array.Clear(silence, 0, bytes);
                    else
                        Marshal.Copy(data, silence, 0, bytes);
                    // The buffer goes back to Windows before handlers run, so a slow handler does
                    // not hold it. The same array is reused for the next packet, so a handler must
                    // copy what it keeps before returning.
                    capture.ReleaseBuffer(frames);
                    if (bytes > 0)
                        DataAvailable?.Invoke(this, new WaveInEventArgs(silence, bytes));
                }
            }
            _client.Stop();
        }
        catch (Exception e)
        {
            error = e;
        }
        // Raised on the capture thread, with a null error after a normal stop or with the
        // exception that ended the loop.
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    static AudioClient Activate(int processId)
    {
        // AUDIOCLIENT_ACTIVATION_PARAMS: process loopback, the process id, and
        // the mode that includes the whole process tree.
        const int activationType = 1; // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
        // Twelve bytes: three 32-bit fields, written at offsets 0, 4 and 8.
        IntPtr parameters = Marshal.AllocHGlobal(12);
        // PROPVARIANT for the activation parameters: VT_BLOB, cbSize, pBlobData.
        IntPtr activation = Marshal.AllocHGlobal(24);
        try
        {
            Marshal.WriteInt32(parameters, 0, activationType);
            Marshal.WriteInt32(parameters, 4, processId);
            Marshal.WriteInt32(parameters, 8, 0);
            // Zeroes the whole PROPVARIANT so that every field not set below is zero.
            for (int offset = 0; offset < 24; offset += 4)
                Marshal.WriteInt32(activation, offset, 0);
            Marshal.WriteInt16(activation, 0, 0x41); // VT_BLOB
            Marshal.WriteInt32(activation, 8, 12);
            Marshal.WriteIntPtr(activation, 16, parameters);

            var completion = new CompletionHandler();
            ActivateAudioInterfaceAsync(
                ProcessLoopbackDevice, AudioClientIid, activation, completion, out _);
            // The callback arrives on another thread; this wait turns the asynchronous activation
            // into a blocking call of at most five seconds.
            if (!completion.Done.Wait(TimeSpan.FromSeconds(5)))
                throw new TimeoutException("Windows did not open the app's sound.");
            // A failing HRESULT from the callback becomes an exception here, on the caller's
            // thread.
            Marshal.ThrowExceptionForHR(completion.Result);
            return new AudioClient((IAudioClient)completion.Interface!);
        }
        finally
        {
            // Both blocks are freed on every path, after the wait succeeds, times out or throws.
            Marshal.FreeHGlobal(activation);
            Marshal.FreeHGlobal(parameters);
        }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams, IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Receives the activation result from Windows and hands it to the waiting thread through Done.
    /// </summary>
    [ComVisible(true)]
    sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public int Result { get; private set; }
        public object? Interface { get; private set; }
        public ManualResetEventSlim Done { get; } = new(false);
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            try
            {
                // GetActivateResult can throw; its HResult is kept in the catch so that Activate
                // still reports the failure.
                activateOperation.GetActivateResult(out int result, out object obj);
                Result = result;
                Interface = obj;
            }
            catch (Exception exception)
            {
                Result = exception.HResult;
            }
            finally
            {
                // Set in finally so that Activate never waits out its full timeout because the
                // callback threw.
                Done.Set();
            }
        }
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    /// <summary>
    /// Marks the handler as callable from any thread; NAudio's own declaration is internal.
    /// </summary>
    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAgileObject
    {
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }
}
