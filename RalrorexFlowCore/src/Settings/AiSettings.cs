using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.Settings;

/// <summary>
/// The assistant's settings: a language model on this machine, an endpoint, or an online model with a key.
/// </summary>
public sealed class AiSettings : ObservableObject
{
	/// <summary>
	/// The default is AiProvider's first member.
	/// </summary>
	private AiProvider _provider;
	private string _localModelPath = string.Empty;
	private bool _useGpu = true;
	/// <summary>
	/// 99 asks for far more layers than most models have, so in effect all of them go to the GPU
	/// when UseGpu is on.
	/// </summary>
	private int _gpuLayers = 99;
	private int _contextSize = 4096;
	/// <summary>
	/// A local OpenAI-style endpoint on this machine is the default.
	/// </summary>
	private string _endpointUrl = "http://127.0.0.1:8080/v1";
	private string _endpointModel = string.Empty;
	private string _onlineModel = string.Empty;
	private string _protectedApiKey = string.Empty;
	private double _temperature = 0.2;
	private int _timeoutSeconds = 60;

	public AiProvider Provider { get => _provider; set => Set(ref _provider, value); }

	/// <summary>The model used with the online provider; null becomes empty.</summary>
	public string OnlineModel { get => _onlineModel; set => Set(ref _onlineModel, value ?? string.Empty); }

	public string LocalModelPath { get => _localModelPath; set => Set(ref _localModelPath, value); }
	public bool UseGpu { get => _useGpu; set => Set(ref _useGpu, value); }
	public int GpuLayers { get => _gpuLayers; set => Set(ref _gpuLayers, value); }
	public int ContextSize { get => _contextSize; set => Set(ref _contextSize, value); }

	public string EndpointUrl { get => _endpointUrl; set => Set(ref _endpointUrl, value); }
	public string EndpointModel { get => _endpointModel; set => Set(ref _endpointModel, value); }

	/// <summary>The API key, stored protected.</summary>
	public string ProtectedApiKey { get => _protectedApiKey; set => Set(ref _protectedApiKey, value); }

	public double Temperature { get => _temperature; set => Set(ref _temperature, value); }
	public int TimeoutSeconds { get => _timeoutSeconds; set => Set(ref _timeoutSeconds, value); }
}
