using System.Windows.Threading;
using Ralrorex.Shared;
using Ralrorex.Snap.Core.Jobs;
using Ralrorex.Snap.Core.Prompts;
using Ralrorex.Snap.Core.Settings;

namespace Ralrorex.Snap.App.Services;

/// <summary>
/// Does what a snap job asks: reads its text with the vision model or Windows OCR, describes it,
/// or writes an image prompt for it; "Read aloud" reads the text and then speaks it.
/// </summary>
internal sealed class SnapProcessor(AppHost host, Dispatcher ui)
{
    public async Task HandleAsync(SnapJob job, CancellationToken ct)
    {
        var vision = host.Settings.Vision;
        var readsText = job.Action is SnapAction.ExtractText or SnapAction.Ocr;
        // Text can be read by either engine; descriptions and prompts need the model.
        var useAi = !readsText || vision.TextEngine switch
        {
            TextEngine.Ai => true,
            TextEngine.WindowsOcr => false,
            _ => host.Vision.CanAnswer,
        };

        if (useAi && !host.Vision.CanAnswer)
        {
            if (!readsText)
                throw new InvalidOperationException("This needs a vision model. Download one under Snap → Vision models, or choose an online model there.");
            job.Warning = "No AI model is ready, so Windows OCR read the text.";
            useAi = false;
        }

        if (useAi)
        {
            // Image work belongs to the UI thread's dispatcher, as WPF bitmaps do.
            var png = await ui.InvokeAsync(() => ImageTools.ResizeForModel(job.ImagePng, vision.MaxImageSide));
            var request = VisionPrompts.Build(job.Action, host.Prompts, vision.PromptStyle, job.Width, job.Height, vision.DescribeInArabic);
            var answer = await host.Vision.DescribeAsync(png, request, ct);
            // The model says "(no text)" when there is none, as the extract prompt asks.
            job.Result = readsText && answer == "(no text)" ? string.Empty : answer;
            job.Engine = host.Vision.ModelName;
        }
        else
        {
            var png = await ui.InvokeAsync(() => ImageTools.ResizeForModel(job.ImagePng, (int)WindowsOcr.MaxImageDimension));
            job.Result = await WindowsOcr.RecognizeAsync(png);
            job.Engine = "Windows OCR";
        }

        if (readsText && job.Result.Length == 0)
        {
            job.Warning = "No text was found in the selection.";
            return;
        }

        // "Read aloud": speak what was read, on the UI thread that owns the voices.
        if (job.Action == SnapAction.Ocr)
        {
            var problem = await ui.InvokeAsync(() => host.Speech.SpeakAsync(job.Result)).Task.Unwrap();
            if (problem is not null)
            {
                Log.Warn("Read aloud: " + problem);
                job.Warning = problem;
            }
        }
    }
}
