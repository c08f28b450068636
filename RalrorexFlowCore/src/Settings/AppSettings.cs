/*
 * Groups every settings section into one object that is saved to and loaded from the settings file
 * as JSON. Load uses a new default instance when the loader falls back to its factory, and an
 * empty loaded profile list is replaced with the default profiles.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralrorex.Flow.Core.Settings;

public sealed class AppSettings
{
	public int SchemaVersion { get; set; } = 1;
	public bool FirstRunCompleted { get; set; }
	public ObservableCollection<DictationProfile> Profiles { get; set; } = new(DictationProfile.CreateDefaults());
	public SpeechSettings Speech { get; set; } = new();
	public AiSettings Ai { get; set; } = new();
	public CleanupSettings Cleanup { get; set; } = new();
	public GeneralSettings General { get; set; } = new();

	public static AppSettings Load(Infrastructure.AppPaths paths)
	{
		var loaded = Ralrorex.Shared.JsonFile.LoadOrDefault(paths.SettingsFile, () => new AppSettings());
		if (loaded.Profiles.Count == 0) loaded.Profiles = new(DictationProfile.CreateDefaults());
		return loaded;
	}

	public void Save(Infrastructure.AppPaths paths) => Ralrorex.Shared.JsonFile.Save(paths.SettingsFile, this);
}
