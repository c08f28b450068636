using System;
using System.Linq;
using Ralrorex.Shared.Models;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Ralrorex.Image.Core;

/// <summary>Where the faces are: a small detector run over a frame of three hundred and twenty by two
/// hundred and forty pixels.</summary>
public sealed class FaceFinder : IDisposable
{
    public const int Width = 320, Height = 240;

    /// <summary>Version-RFB-320, the detector's model file, where it is downloaded from and its size.</summary>
    public static PackFile Model { get; } = new("https://huggingface.co/onnxmodelzoo/version-RFB-320/resolve/main/version-RFB-320.onnx",
        "version-RFB-320.onnx", 1270727);

    public FaceFinder(string path)
    {
        _session = new InferenceSession(path, new SessionOptions { LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR });
        // The first input name is taken, so the model is fed by position rather than by a fixed
        // name.
        _input = _session.InputMetadata.Keys.First();
    }

    private readonly InferenceSession _session;
    private readonly string _input;

    /// <summary>The largest face found, its middle and its width in the detector's coordinates, nothing when
    /// there is none. Takes the frame as rows of red, green, blue at three hundred and twenty by two hundred
    /// and forty.</summary>
    public (double X, double Y, double Width)? Find(byte[] rgb24)
    {
        if (rgb24.Length != Width * Height * 3)
            throw new ArgumentException("The frame must be 320 × 240 RGB.");

        // The detector takes three planes, one per colour, scaled to about minus one to one.
        const int n = Width * Height;
        var chw = new float[3 * n];
        for (int i = 0; i < n; i++)
        {
            // Each colour becomes its own plane, with 127 mapped to 0 and the range divided by
            // 128.
            chw[i] = (rgb24[i * 3] - 127f) / 128f;
            chw[n + i] = (rgb24[i * 3 + 1] - 127f) / 128f;
            chw[2 * n + i] = (rgb24[i * 3 + 2] - 127f) / 128f;
        }
        using var outputs = _session.Run([NamedOnnxValue.CreateFromTensor(_input,
            new DenseTensor<float>(chw, new[] { 1, 3, Height, Width }))]);
        // The outputs are found by the names "scores" and "boxes"; a model without them throws
        // here.
        var scores = outputs.ToList().First(o => o.Name == "scores").AsTensor<float>().ToArray();
        var boxes = outputs.ToList().First(o => o.Name == "boxes").AsTensor<float>().ToArray();
        return Pick(scores, boxes);
    }

    /// <summary>The reading itself, separated out so the choice made between detections can be tested
    /// independent of the model: of the boxes whose face score reaches the threshold, the largest, returned
    /// as its middle and its width.</summary>
    public static (double X, double Y, double Width)? Pick(float[] scores, float[] boxes, float threshold = 0.75f)
    {
        (double X, double Y, double Width)? best = null;
        double bestArea = 0;
        // Scores come in pairs per box; the second of each pair is the face score.
        for (int i = 0; i < scores.Length / 2; i++)
        {
            // A score equal to the threshold is kept.
            if (scores[i * 2 + 1] < threshold) continue;
            double x0 = boxes[i * 4], y0 = boxes[i * 4 + 1], x1 = boxes[i * 4 + 2], y1 = boxes[i * 4 + 3];
            // Reversed boxes count as zero area and can never be chosen, since a winner must beat
            // an area of 0.
            double area = Math.Max(0, x1 - x0) * Math.Max(0, y1 - y0);
            // On equal areas the earlier box stays.
            if (area > bestArea)
            {
                bestArea = area;
                best = ((x0 + x1) / 2, (y0 + y1) / 2, x1 - x0);
            }
        }
        return best;
    }

    public void Dispose() => _session.Dispose();
}
