// Captures the two ends of the call and turns speech into ordered utterances.
//
// The microphone is an ordinary capture device. The other person is heard
// through one of these sources:
//
//   "app:<name>"   only what that application and its child processes play
//                  (ProcessLoopbackCapture), so other sound playing on the
//                  same speakers is not transcribed as the other person.
//
//   "out:<id>"     the whole of one output device (WasapiLoopbackCapture).
//
//   "in:<id>"      an input device.
//
//   anything else  the Windows default output, through loopback.
//
// Each side has its own SpeechSegmenter, so two people talking over each
// other still come out as two utterances the summarizer can keep apart.
//
// A loopback delivers no callbacks at all while nothing is playing, so
// FeedSilence() pushes silence then. Without it, an utterance still in the
// buffer would never get its end.

using NAudio.CoreAudioApi;
using NAudio.Wave;
using Ralrorex.Calls.Core;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;
using Timer = System.Threading.Timer;

namespace Ralrorex.Calls.App.Services;

sealed class CallAudio : IDisposable
{
   readonly CallSettings _settings;
   readonly List<IDisposable> _devices = [];
   readonly List<Action> _stops = [];
   readonly object _gate = new( );

   Resampler? _themResampler, _meResampler;
   SpeechSegmenter? _them, _me;

   // Speech heard from the other person lately: the transcriber uses this to
   // drop a microphone segment that is really their voice coming back
   // through the microphone, on speaker phone.
   readonly List<(DateTime Start, DateTime End)> _themSpeech = [];

   DateTime _themSpeechStart;

   // When loopback delivers silence by simply not delivering, there is no
   // sample to observe the speech ending by. This keeps time during it.
   DateTime _lastLoopbackData;
   Timer? _silenceTimer;

   /// Describes the sound source of the other side; "" until started.
   public string ThemSourceName
   {
      get;
      private set;
   } = string.Empty;

   public CallAudio( CallSettings settings )
   {
      _settings = settings;
   }

   /// A finished utterance, before it is transcribed.
   public event Action<Speaker, float[ ]/* 16 kHz mono */, DateTime /* ended, UTC */>? Utterance;

   /// A device stopped with an error. What was captured until then can still
   /// be transcribed.
   public event Action<string>? Failed;

   /// <summary>
   /// Zero when that side is not being listened to.
   /// </summary>
   public double ThemLevel => _them?.Level ?? 0;

   public double MeLevel => _me?.Level ?? 0;

   public bool ThemSpeaking => _them?.InSpeech ?? false;

   public bool MeSpeaking => _me?.InSpeech ?? false;

   public void Start( )
   {
      try
      {
         if ( _settings.ListenToCall )
         {
            _them = new SpeechSegmenter( _settings.Sensitivity, _settings.PauseMs, 9, 300 );

            ThemSourceName = OpenThem( _settings.TheirSource );

            // A quiet loopback delivers nothing, so this keeps the clock
            // running and feeds silence in its place.
            _lastLoopbackData = DateTime.UtcNow;
            // Ticks every 100 ms, matching the 1600-sample block FeedSilence pushes.
            _silenceTimer = new Timer( _ => FeedSilence( ), null, 100, 100 );
         }

         if ( _settings.ListenToMe )
         {
            _me = new SpeechSegmenter( _settings.Sensitivity, _settings.PauseMs, 9, 300 );

            OpenMe( _settings.MicrophoneSource );
         }
      }
      catch
      {
         // A device that fails to open after others started would leave them running; Stop
         // releases whatever Track already registered before rethrowing.
         Stop( );
         throw;
      }
   }

   string OpenThem( string key )
   {
      if ( key.StartsWith( "app:", StringComparison.Ordinal ) )
      {
         var name = key[ 4.. ];
         if ( CallSources.FindApp( name ) is not int pid )
            throw new InvalidOperationException( $"{name} is not running. Start the call in {name} first, or choose another sound source under Calls." );

         var app = new ProcessLoopbackCapture( pid );
         _themResampler = new Resampler( app.WaveFormat.SampleRate, app.WaveFormat.Channels, AudioAnalysis.SampleRate );

         app.DataAvailable += ( _, e ) => OnThem( app.WaveFormat, e );
         app.RecordingStopped += ( _, e ) => Stopped( "app's sound", e.Exception );
         Track(app, app.StartRecording, app.StopRecording );

         Log.Info( $"Calls: hearing the app {name} (process {pid}) and its child processes" );
         return $"App: {name}";
      }

      using var devices = new MMDeviceEnumerator( );

      WasapiCapture capture;
      string description;

      if ( key.StartsWith( "in:", StringComparison.Ordinal ) )
      {
         var input = Device( devices, key[ 3.. ], DataFlow.Capture );
         capture = new WasapiCapture( input );
         description = $"Input: {input.FriendlyName}";
      }
      else if ( key.StartsWith( "out:", StringComparison.Ordinal ) )
      {
         var output = Device( devices, key[ 4.. ], DataFlow.Render );
         capture = new WasapiLoopbackCapture( output );
         description = $"Output: {output.FriendlyName}";
      }
      else
      {
         capture = new WasapiLoopbackCapture( );
         description = "Windows default output";
      }

      var format = capture.WaveFormat;
      _themResampler = new Resampler( format.SampleRate, format.Channels, AudioAnalysis.SampleRate );

      capture.DataAvailable += ( _, e ) => OnThem( format, e );
      capture.RecordingStopped += ( _, e ) => Stopped( "call sound", e.Exception );
      Track(capture, capture.StartRecording, capture.StopRecording );

      Log.Info( $"Calls: hearing {description} ({format.SampleRate} Hz, {format.Channels} ch, {format.Encoding} {format.BitsPerSample} bit)" );
      return description;
   }

   void OpenMe( string key )
   {
      using var devices = new MMDeviceEnumerator( );

      // Without an "in:" key the default communications microphone is used, not the default
      // console one.
      MMDevice device = key.StartsWith( "in:", StringComparison.Ordinal )
                           ? Device( devices, key[ 3.. ], DataFlow.Capture )
                           : devices.GetDefaultAudioEndpoint( DataFlow.Capture, Role.Communications );

      var capture = new WasapiCapture( device );
      var format = capture.WaveFormat;
      _meResampler = new Resampler( format.SampleRate, format.Channels, AudioAnalysis.SampleRate );

      capture.DataAvailable += ( _, e ) => OnMe( format, e );
      capture.RecordingStopped += ( _, e ) => Stopped( "microphone", e.Exception );
      Track(capture, capture.StartRecording, capture.StopRecording );

      Log.Info( $"Calls: microphone {device.FriendlyName} ({format.SampleRate} Hz, {format.Channels} ch)" );
   }

   static MMDevice Device( MMDeviceEnumerator devices, string id, DataFlow flow )
   {
      try
      {
         var device = devices.GetDevice( id );
         if ( device.State == DeviceState.Active )
            return device;
      }
      catch ( Exception ex )
      {
         Log.Warn( $"Calls: device {id} not found", ex );
      }

      // Reached both when the id is unknown and when the device exists but is not active.
      throw new InvalidOperationException( flow == DataFlow.Capture
                                                 ? "The chosen input device is not connected. Choose another one under Calls."
                                                 : "The chosen output device is not connected. Choose another one under Calls." );
   }

   /// <summary>
   /// The device is recorded before it starts, so Stop can release it even if start throws.
   /// </summary>
   void Track(IDisposable device, Action start, Action stop )
   {
      _devices.Add( device );
      _stops.Add( stop );
      start( );
   }

   /// Stops listening and flushes whatever speech was still in progress.
   public void Stop( )
   {
      // The timer goes first so it cannot push silence while devices are being torn down.
      _silenceTimer?.Dispose( );
      _silenceTimer = null;

      // Every stop is attempted even if one throws, so one failing device does not leave the
      // others recording.
      foreach ( var stop in _stops )
      {
         try
         {
            stop( );
         }
         catch ( Exception ex )
         {
            Log.Warn( "Calls: stopping audio failed", ex );
         }
      }

      foreach ( var device in _devices )
         device.Dispose( );

      _stops.Clear( );
      _devices.Clear( );

      // The flush runs under the lock so it cannot race a last callback or timer tick still
      // pushing audio.
      lock ( _gate )
      {
         var tail = _them?.Flush( );
         if ( tail is not null )
            Utterance?.Invoke( Speaker.Them, tail, DateTime.UtcNow );

         var mine = _me?.Flush( );
         if ( mine is not null )
            Utterance?.Invoke( Speaker.Me, mine, DateTime.UtcNow );
      }
   }

   /// Whether enough of the interval between the two ended while the other
   /// person was talking to say their voice came through our microphone.
   public bool OverlapsThem( DateTime start, DateTime end )
   {
      lock ( _gate )
      {
         // A copy is summed so the open span can be appended without adding it to the stored list.
         var spans = _themSpeech.ToList( );
         if ( _them?.InSpeech ?? false )
            spans.Add( (_themSpeechStart, DateTime.UtcNow) );

         // Each span contributes only its intersection with the interval; disjoint spans give a
         // negative length, clamped to zero.
         var covered = spans.Sum( i => Math.Max( 0, (Min( i.End, end ) - Max( i.Start, start )).TotalMilliseconds ) );
         // More than 60% coverage counts as the other person's voice: a 1000 ms microphone segment
         // needs over 600 ms of overlap.
         return covered > ( end - start ).TotalMilliseconds * 0.6;
      }
   }

   public void Dispose( )
   {
      Stop( );
   }

   static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

   static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;


   static float[ ]? ToFloats( WaveFormat format, WaveInEventArgs e )
   {
      if ( e.BytesRecorded is 0 )
         return null;

      if ( format.Encoding is WaveFormatEncoding.IeeeFloat
           || format is WaveFormatExtensible { SubFormat: var sub } && sub == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT )
      {
         // Four bytes per float sample; a trailing partial sample is dropped.
         var floats = new float[ e.BytesRecorded / 4 ];
         Buffer.BlockCopy( e.Buffer, 0, floats, 0, floats.Length * 4 );
         return floats;
      }

      // Formats other than float or 16-bit PCM are skipped rather than read wrongly, so that side
      // stays silent.
      if ( format.BitsPerSample is not 16 )
         return null;

      return Resampler.FromPcm16( e.Buffer.AsSpan( 0, e.BytesRecorded ) );
   }

   void OnThem( WaveFormat format, WaveInEventArgs e )
   {
      var floats = ToFloats( format, e );
      if ( floats is null )
         return;

      lock ( _gate )
      {
         _lastLoopbackData = DateTime.UtcNow;
         PushThem( _themResampler!.Process( floats ) );
      }
   }

   // Feed silence while nothing has been delivered recently, so that an
   // utterance still being built up gets its end.
   void FeedSilence( )
   {
      lock ( _gate )
      {
         // The 250 ms gap keeps injected silence from interleaving with real loopback data that is
         // merely arriving in bursts; only a longer pause counts as silence.
         if ( _them is null || DateTime.UtcNow - _lastLoopbackData <= TimeSpan.FromMilliseconds( 250 ) )
            return;

         // 1600 zero samples are 100 ms at 16 kHz, one timer tick's worth, so the segmenter's
         // clock advances as if real silence had arrived.
         PushThem( new float[ 1600 ] );
      }
   }

   void PushThem( float[ ] mono )
   {
      var wasInSpeech = _them!.InSpeech;
      var done = _them.Push( mono );
      var now = DateTime.UtcNow;

      if ( !wasInSpeech && _them.InSpeech )
         _themSpeechStart = now.AddMilliseconds( -200 );

      foreach ( var utterance in done )
      {
         // The span is reconstructed backwards from its length: a 32000-sample utterance ending
         // now is taken to have started 2 s ago.
         _themSpeech.Add( (now.AddSeconds( -utterance.Length / 16000d ), now) );
         // This is raised inside the lock, so handlers run while _gate is held and must not call
         // back into OverlapsThem from another thread and wait on it.
         Utterance?.Invoke( Speaker.Them, utterance, now );
      }

      // When an utterance ends and the next has already begun in the same push, the running span
      // restarts here so it is not counted from the old start.
      if ( done.Count > 0 && _them.InSpeech )
         _themSpeechStart = now;

      // Only the last minute of spans is kept, which bounds the list during a long call.
      _themSpeech.RemoveAll( i => now - i.End > TimeSpan.FromMinutes( 1 ) );
   }

   void OnMe( WaveFormat format, WaveInEventArgs e )
   {
      var floats = ToFloats( format, e );
      if ( floats is null )
         return;

      IReadOnlyList<float[]> done;
      lock ( _gate )
      {
         // Only the segmenter call is locked; the events are raised afterwards so handlers do not
         // hold _gate.
         done = _me!.Push( _meResampler!.Process( floats ) );
      }

      foreach ( var utterance in done )
         Utterance?.Invoke( Speaker.Me, utterance, DateTime.UtcNow );
   }

   void Stopped(string what, Exception? error )
   {
      // A normal stop reports nothing; only an error is surfaced.
      if ( error is null )
         return;

      Log.Error( "Calls: the " + what + " stopped", error );
      Failed?.Invoke( "The " + what + " stopped: " + error.Message );
   }
}
