/*
 * Start builds the sink writer on the caller's thread, then hands it to one background thread that
 * grabs a frame, writes it and tops the sound up to the same clock reading, until Stop clears the
 * running flag. Stop joins that thread before stopping the sound, then turns any error the thread
 * kept, or a file under 1024 bytes, into an exception. The Stopwatch is the only time base: frame
 * and sound timestamps both come from it in 100 ns units. A failure while recording is reported at
 * most once through Failed, from the recording thread.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;
using NAudio.Wave;
using Ralrorex.Media.Core;
using Ralrorex.Shared;

namespace Ralrorex.Media.App.Services;

/// <summary>
/// Records with what Windows has on board: the screen copied a frame at a time and, when a sound is wanted, the
/// PCM that WASAPI records, both written by Media Foundation's sink writer into one MP4 with Windows' own H.264
/// and AAC encoders. One thread writes both, on the same clock, so picture and sound stay in step.
/// </summary>
internal sealed class ScreenRecorder : IRecorder
{
    private const long Second = 10_000_000;   // Media Foundation counts in 100 ns steps

    /// <summary>
    /// Media Foundation GUIDs used as the H.264 and RGB32 subtype values and as attribute keys in
    /// CreateWriter and SetVideoShape.
    /// </summary>
    private static readonly Guid VideoH264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid VideoRgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    private readonly Rectangle _area;
    private readonly string _path;
    private readonly int _fps;
    private readonly bool _cursor;
    /// <summary>
    /// Null when neither system sound nor microphone was asked for; then no audio stream is added.
    /// </summary>
    private readonly RecordingSound? _sound;
    private readonly Stopwatch _clock = new();
    private Thread? _thread;
    /// <summary>
    /// Volatile because Stop clears it on the caller's thread while the loop reads it on the
    /// recording thread.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Written by the recording thread and read by Stop only after Join has returned.
    /// </summary>
    private Exception? _error;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange the first time Failed is raised, so the event fires once
    /// per recorder.
    /// </summary>
    private int _failed;

    public ScreenRecorder(Rectangle area, string path, int fps, bool cursor, bool systemSound, bool microphone)
    {
        _area = IRecorder.EvenArea(area);
        _path = path;
        // Example: 120 becomes 60 and 0 becomes 5.
        _fps = Math.Clamp(fps, 5, 60);
        _cursor = cursor;
        if (systemSound || microphone) _sound = new RecordingSound(systemSound, microphone);
    }

    public string Engine => "Windows";
    public Rectangle Area => _area;
    public string Path => _path;
    public TimeSpan Elapsed => _clock.Elapsed;
    public string? Problem => _sound?.Problem;
    public event Action<string>? Failed;

    public void Start()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        // Media Foundation must be started before CreateWriter makes any of its objects.
        MediaFoundationApi.Startup();
        // The writer is set up before the thread starts, so a computer without the encoders fails here, where the
        // caller can say so.
        var (writer, video, audio) = CreateWriter();
        Log.Info($"Recording (Windows): {_area.Width}×{_area.Height} at {_fps} fps{(audio >= 0 ? " with sound" : string.Empty)} → {_path}");
        // Set before the thread starts, or the loop could read false and end before its first
        // frame.
        _running = true;
        _sound?.Start();
        _clock.Start();
        _thread = new Thread(() => Loop(writer, video, audio)) { IsBackground = true, Name = "Ralrorex recording (Windows)" };
        _thread.Start();
    }

    public void Stop()
    {
        // With no thread (never started, or already stopped) this returns, so a second Stop, or
        // Dispose after Stop, does nothing.
        if (_thread is null) return;
        _running = false;
        // Joined first: the loop may still be taking sound, and it finalizes the file before the
        // sound is stopped and the file is checked.
        _thread.Join();
        _thread = null;
        _clock.Stop();
        _sound?.Stop();
        if (_error is not null) throw new InvalidOperationException("Windows' encoder failed: " + _error.Message, _error);
        if (!File.Exists(_path) || new FileInfo(_path).Length < 1024) throw new InvalidOperationException("Windows' encoder saved no video.");
    }

    public void Dispose()
    {
        // Exceptions from Stop are dropped, so Dispose does not throw them; the sound is disposed
        // either way.
        try { Stop(); } catch { }
        _sound?.Dispose();
    }

    private (IMFSinkWriter Writer, int Video, int Audio) CreateWriter()
    {
        var attributes = MediaFoundationApi.CreateAttributes(1);
        attributes.SetUINT32(MediaFoundationAttributes.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
        MediaFoundationInterop.MFCreateSinkWriterFromURL(_path, null!, attributes, out var writer);

        // Width × height × fps / 8 bits per second, kept between 2 and 24 Mb/s: 1920×1080 at 30
        // fps gives 7,776,000, inside the range, while 640×480 at 10 fps gives 384,000 and is
        // raised to 2,000,000. The long cast keeps the product from overflowing int.
        var bitrate = (int)Math.Clamp((long)_area.Width * _area.Height * _fps / 8, 2_000_000, 24_000_000);
        var output = MediaFoundationApi.CreateMediaType();
        output.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        output.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, VideoH264);
        output.SetUINT32(MediaFoundationAttributes.MF_MT_AVG_BITRATE, bitrate);
        SetVideoShape(output);
        writer.AddStream(output, out var video);

        var input = MediaFoundationApi.CreateMediaType();
        input.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        input.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, VideoRgb32);
        // A positive stride: the rows come top first, as GDI gives them.
        input.SetUINT32(DefaultStride, _area.Width * 4);
        SetVideoShape(input);
        // The writer is told frames arrive as uncompressed RGB32 of the same size and rate, so it
        // places its encoder between this input and the H.264 output.
        writer.SetInputMediaType(video, input, null!);

        // -1 means no audio stream, and Loop then skips the sound part of each pass.
        var audio = -1;
        if (_sound is { HasDevices: true })
        {
            var aac = new MediaType
            {
                MajorType = MediaTypes.MFMediaType_Audio, SubType = AudioSubtypes.MFAudioFormat_AAC,
                SampleRate = SoundSource.Rate, ChannelCount = 2, BitsPerSample = 16,
            };
            aac.SetUInt32(MediaFoundationAttributes.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 24_000);   // 192 kb/s
            writer.AddStream(aac.MediaFoundationObject, out audio);
            writer.SetInputMediaType(audio, new MediaType(new WaveFormat(SoundSource.Rate, 16, 2)).MediaFoundationObject, null!);
        }
        // After BeginWriting no more streams can be added; samples can now be written.
        writer.BeginWriting();
        return (writer, video, audio);
    }

    private void SetVideoShape(IMFMediaType type)
    {
        type.SetUINT32(InterlaceMode, 2);   // progressive
        // Two 32-bit values share one 64-bit attribute, the first in the high half: 1920×1080
        // becomes (1920 << 32) | 1080. The uint cast keeps the height from sign-extending into the
        // width half.
        type.SetUINT64(FrameSize, ((long)_area.Width << 32) | (uint)_area.Height);
        type.SetUINT64(FrameRate, ((long)_fps << 32) | 1);
        type.SetUINT64(PixelAspectRatio, (1L << 32) | 1);
    }

    /// <summary>A frame every 1/fps of the clock (late frames are skipped, not bunched up), and after each the sound
    /// up to the same moment: what is missing is silence, not a short file.</summary>
    private void Loop(IMFSinkWriter writer, int video, int audio)
    {
        // frameTime is one frame in 100 ns ticks by integer division, so 30 fps gives 333,333;
        // frames is the index of the next frame, soundFrames the audio frames written so far.
        long frameTime = Second / _fps, frames = 0, soundFrames = 0;
        using var bitmap = new Bitmap(_area.Width, _area.Height, PixelFormat.Format32bppRgb);
        try
        {
            while (_running)
            {
                // TimeSpan ticks are also 100 ns, so frame n is due at n × frameTime on the clock.
                var due = TimeSpan.FromTicks(frames * frameTime) - _clock.Elapsed;
                if (due > TimeSpan.Zero) Thread.Sleep(due);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(_area.X, _area.Y, 0, 0, _area.Size, CopyPixelOperation.SourceCopy);
                    if (_cursor) DrawCursor(graphics);
                }
                // Stamped with its slot time, not the capture time, so timestamps stay on the
                // 1/fps grid.
                WriteFrame(writer, video, bitmap, frames * frameTime, frameTime);
                // When capture falls behind, the index jumps to the current slot: at 30 fps, if
                // the clock reads 2.4 s (24,000,000 ticks) after frame 5, the next frame is 72 and
                // slots 6 to 71 get none.
                frames = Math.Max(frames + 1, _clock.Elapsed.Ticks / frameTime);

                if (audio < 0) continue;
                var shouldHave = (long)(_clock.Elapsed.TotalSeconds * SoundSource.Rate);
                // At most one second of sound per pass, so a larger gap is caught up over later
                // passes; zero or less means the sound is already level with the clock.
                var count = (int)Math.Min(SoundSource.Rate, shouldHave - soundFrames);
                if (count <= 0) continue;
                // Time and length go from audio frames to 100 ns units, multiplying before
                // dividing to keep precision.
                Write(writer, audio, _sound!.Take(count), soundFrames * Second / SoundSource.Rate, count * Second / SoundSource.Rate);
                soundFrames += count;
            }
            writer.DoFinalize();
        }
        catch (Exception ex)
        {
            _error = ex;
            Log.Error("Recording (Windows) failed", ex);
            // Raised only while still running, so a failure during a requested stop is left to
            // Stop's exception.
            if (_running && Interlocked.Exchange(ref _failed, 1) == 0) Failed?.Invoke("Windows' encoder stopped: " + ex.Message);
            _running = false;
        }
        finally { Marshal.ReleaseComObject(writer); }
    }

    private static void WriteFrame(IMFSinkWriter writer, int stream, Bitmap bitmap, long time, long duration)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            // For this format the stride is width × 4, the DefaultStride given to the writer, so
            // the rows are copied as they are.
            var bytes = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            Write(writer, stream, bytes, time, duration);
        }
        finally { bitmap.UnlockBits(data); }
    }

    private static void Write(IMFSinkWriter writer, int stream, byte[] bytes, long time, long duration)
    {
        var buffer = MediaFoundationApi.CreateMemoryBuffer(bytes.Length);
        var sample = MediaFoundationApi.CreateSample();
        try
        {
            buffer.Lock(out var pointer, out _, out _);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            buffer.Unlock();
            buffer.SetCurrentLength(bytes.Length);
            sample.AddBuffer(buffer);
            sample.SetSampleTime(time);
            sample.SetSampleDuration(duration);
            writer.WriteSample(stream, sample);
        }
        finally
        {
            // Both COM objects are released even when WriteSample throws.
            Marshal.ReleaseComObject(sample);
            Marshal.ReleaseComObject(buffer);
        }
    }

    private void DrawCursor(Graphics graphics)
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & 1) == 0) return;   // 1: the cursor is showing
        // The position is the pointer's hot spot (the tip of the arrow, the middle of the I-beam).
        int hotX = 0, hotY = 0;
        // If GetIconInfo fails the hot spot stays at 0,0 and the cursor is drawn from its top-left
        // corner.
        if (GetIconInfo(info.Cursor, out var icon))
        {
            (hotX, hotY) = (icon.HotX, icon.HotY);
            // GetIconInfo creates these bitmaps for the caller to delete; a monochrome cursor has
            // no color bitmap, so Color can be 0.
            DeleteObject(icon.Mask);
            if (icon.Color != 0) DeleteObject(icon.Color);
        }
        var dc = graphics.GetHdc();
        // Screen position minus the area's corner minus the hot spot: a pointer at (500, 300) with
        // the area at (100, 100) and hot spot (10, 8) is drawn at (390, 192).
        try { DrawIconEx(dc, info.X - _area.X - hotX, info.Y - _area.Y - hotY, info.Cursor, 0, 0, 0, 0, 3); }
        finally { graphics.ReleaseHdc(dc); }
    }

    /// <summary>
    /// Laid out like Win32's ICONINFO: the icon flag, the hot spot, then the mask and color bitmap
    /// handles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public int IsIcon, HotX, HotY;
        public nint Mask, Color;
    }

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    /// <summary>
    /// Laid out like Win32's CURSORINFO: size, flags, cursor handle, then screen position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size, Flags;
        public nint Cursor;
        public int X, Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, int step, nint brush, int flags);
}
