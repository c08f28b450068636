using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Ralrorex.Image.Core;

/// <summary>An ONNX model used for image jobs (upscaling or background removal).</summary>
public interface IImageModel : IDisposable
{
    /// <summary>Runs one image tile: channels-first floats in, channels-first floats out.</summary>
    float[] Run(float[] input, int channels, int height, int width, out int[] outputShape);

    /// <summary>Where the model runs: "graphics card (DirectML)" or "processor".</summary>
    string Device { get; }
}

public sealed partial class OnnxImageModel : IImageModel
{
    /// <summary>
    /// Holds the session created for whichever device succeeded; every Run and Inpaint call goes
    /// through it.
    /// </summary>
    private readonly InferenceSession _session;
    private readonly string _inputName;

    public string Device { get; } = "processor";

    /// <summary>
    /// With tryGpu the session is first built for DirectML; if that throws one of the listed
    /// errors, the model is loaded again for the processor.
    /// </summary>
    public OnnxImageModel(string path, bool tryGpu)
    {
        if (tryGpu)
        {
            try
            {
                // Memory pattern off and sequential execution are set only for the DirectML
                // session; the processor session keeps the defaults plus full graph optimisation.
                var options = new SessionOptions
                {
                    EnableMemoryPattern = false,
                    ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                };
                options.AppendExecutionProvider_DML();
                _session = new InferenceSession(path, options);
                Device = "graphics card (DirectML)";
            }
            catch (Exception ex) when (ex is OnnxRuntimeException or EntryPointNotFoundException
                                            or DllNotFoundException or NotSupportedException or NotImplementedException)
            {
                // Only these exception types fall back; any other failure while loading for the
                // graphics card propagates to the caller.
                Shared.Log.Info($"Image AI: GPU not available ({ex.Message}); using the processor");
            }
        }

        // Still null here when tryGpu was false or the DirectML attempt failed.
        if (_session is null)
        {
            _session = new InferenceSession(path, new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            });
            Device = "processor";
        }

        // Takes the first declared input as the image input; a model with several inputs is
        // expected to list the image first.
        _inputName = _session.InputMetadata.Keys.First();
        var dims = _session.InputMetadata[_inputName].Dimensions;
        // A fixed tile size is reported only for a four-dimension input whose height is positive;
        // a dynamic height (reported as -1) gives null, so any size is accepted.
        InputSize = dims.Length == 4 && dims[2] > 0 ? (dims[2], dims[3]) : null;
    }

    /// <summary>The tile size the model needs, or null if it accepts any size.</summary>
    public (int height, int width)? InputSize { get; }

    public float[] Run(float[] input, int channels, int height, int width, out int[] outputShape)
    {
        // Wraps the caller's array with batch size 1; the array length must equal channels *
        // height * width.
        var tensor = new DenseTensor<float>(input, [1, channels, height, width]);
        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, tensor)]);
        // Only the first output is read, and the shape is passed back so callers can work out the
        // scale factor.
        var output = results.First().AsTensor<float>();
        outputShape = output.Dimensions.ToArray();
        return output.ToArray();
    }

    public void Dispose() => _session.Dispose();
}

/// <summary>A model with two inputs: an image, and a mask of the pixels to fill in.</summary>
public interface IInpaintModel
{
    /// <summary>
    /// Fills the masked part of the image: image floats (0-1, channels-first RGB) and a mask
    /// floats (0-1, 1 where to fill). Both are in the model's own square size.
    /// Returns floats (0-1, channels-first RGB) in the same size.
    /// </summary>
    float[] Inpaint(float[] rgb, float[] mask, int size);
}

public sealed partial class OnnxImageModel : IInpaintModel
{
    public float[] Inpaint(float[] rgb, float[] mask, int size)
    {
        // Inputs are taken in declared order: the first gets the image, the second gets the mask.
        var inputs = _session.InputMetadata.Keys.ToList();
        if (inputs.Count < 2) throw new InvalidOperationException("This model does not take a mask.");

        using var results = _session.Run(
        [
            NamedOnnxValue.CreateFromTensor(inputs[0],
                new DenseTensor<float>(rgb, [1, 3, size, size])),
            NamedOnnxValue.CreateFromTensor(inputs[1],
                new DenseTensor<float>(mask, [1, 1, size, size])),
        ]);
        return results.First().AsTensor<float>().ToArray();
    }
}
