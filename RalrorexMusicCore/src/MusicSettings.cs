using Ralrorex.Shared;


namespace Ralrorex.Music.Core;

/// <summary>Music's own settings, kept in settings.json.</summary>
public sealed class MusicSettings : ObservableObject
{
   private string _model = MusicModels.Standard.Id;
   private string _language = string.Empty;
   private int _seconds = 60;
   private string _lyricsModel = string.Empty;
   private string _outputFolder = string.Empty;
   private bool _useGpu = true;
   private int _stopAfterMinutes = 10;

   /// <summary>The model level songs are made with, by id.</summary>
   public string Model { get => _model; set => Set(ref _model, value ?? MusicModels.Standard.Id); }

   /// <summary>The language sung in (ar, de, en, ...); empty lets the idea decide.</summary>
   public string Language { get => _language; set => Set(ref _language, value ?? string.Empty); }

   /// <summary>The song length, 10 to 240 seconds.</summary>
   public int Seconds { get => _seconds; set => Set(ref _seconds, System.Math.Clamp(value, 10, 240)); }

   /// <summary>The online model that writes the lyrics; empty is automatic.</summary>
   public string LyricsModel { get => _lyricsModel; set => Set(ref _lyricsModel, value ?? string.Empty); }

   /// <summary>Where songs are saved; empty is Music\Ralrorex.</summary>
   public string OutputFolder { get => _outputFolder; set => Set(ref _outputFolder, value ?? string.Empty); }

   public bool UseGpu { get => _useGpu; set => Set(ref _useGpu, value); }

   /// <summary>The engine is closed after this many idle minutes, freeing its memory.</summary>
   public int StopAfterMinutes { get => _stopAfterMinutes; set => Set(ref _stopAfterMinutes, System.Math.Clamp(value, 0, 1440)); }
}
