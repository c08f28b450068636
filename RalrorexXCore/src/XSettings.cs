using System;
using Ralrorex.Shared;

namespace Ralrorex.X.Core
{
	/// <summary>The X assistant's settings. All fields have well-formed defaults.</summary>
	public sealed class XSettings : ObservableObject
	{
		private string _modelPath = string.Empty;
		private string _onlineModel = string.Empty;
		private int _contextSize = 8192;
		private bool _recheck = true;
		private int _unloadAfterMinutes = 10;
		private bool _webResearch = true;
		private int _maxResearch = 50;

		/// <summary>The on-device model file. Empty until set.</summary>
		public string ModelPath
		{
			get => _modelPath;
			// A null assignment is stored as empty, so readers never see null here.
			set => Set(ref _modelPath, value ?? string.Empty);
		}

		/// <summary>The online model tag. Empty until set.</summary>
		public string OnlineModel
		{
			get => _onlineModel;
			set => Set(ref _onlineModel, value ?? string.Empty);
		}

		/// <summary>The on-device runtime's context window, in tokens: 4096, 8192 (default), or 16384.
		/// Any other value falls back to 8192.</summary>
		public int ContextSize
		{
			get => _contextSize;
			// Only 4096 and 16384 are kept as given; any other value, including 0 or a negative,
			// silently becomes 8192.
			set => Set(ref _contextSize, value is 4096 or 16384 ? value : 8192);
		}

		/// <summary>Re-check after the model's verdict (on by default).</summary>
		public bool Recheck
		{
			get => _recheck;
			set => Set(ref _recheck, value);
		}

		/// <summary>Let X search the web for up-to-date info before answering. On by default.</summary>
		public bool WebResearch
		{
			get => _webResearch;
			set => Set(ref _webResearch, value);
		}

		/// <summary>The most search steps the agent runs per turn (5-200).</summary>
		public int MaxResearch
		{
			get => _maxResearch;
			// Out-of-range input is clamped rather than rejected, so 0 becomes 5 and 500 becomes
			// 200.
			set => Set(ref _maxResearch, System.Math.Clamp(value, 5, 200));
		}

		/// <summary>Free the local model after this many idle minutes (0-1440).</summary>
		public int UnloadAfterMinutes
		{
			get => _unloadAfterMinutes;
			// Clamped to at most one day; 1440 minutes is 24 hours.
			set => Set(ref _unloadAfterMinutes, Math.Clamp(value, 0, 1440));
		}

		/// <summary>
		/// Plain auto-property, so changing it raises no change notification unlike the other
		/// settings.
		/// </summary>
		public int SchemaVersion { get; set; } = 1;
	}
}
