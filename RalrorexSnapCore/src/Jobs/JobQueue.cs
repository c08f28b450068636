using System.Diagnostics;
using System.Threading.Channels;
using Ralrorex.Shared;

namespace Ralrorex.Snap.Core.Jobs;

/// <summary>
/// Runs snap jobs one at a time, in order, off the caller's thread. Each job is timed; an
/// exception from the handler marks the job failed with its message. Events fire on the worker.
/// </summary>
public sealed class JobQueue : IAsyncDisposable
{
    private readonly Func<SnapJob, CancellationToken, Task> _handler;
    private readonly Channel<SnapJob> _jobs = Channel.CreateUnbounded<SnapJob>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;
    private int _pending;

    public JobQueue(Func<SnapJob, CancellationToken, Task> handler)
    {
        _handler = handler;
        _worker = Task.Run(RunAsync);
    }

    /// <summary>How many jobs are waiting or running.</summary>
    public event Action<int>? PendingChanged;

    public event Action<SnapJob>? JobFinished;

    public void Enqueue(SnapJob job)
    {
        job.Status = JobStatus.Pending;
        if (!_jobs.Writer.TryWrite(job)) throw new InvalidOperationException("The snap queue is closed.");
        // Counted apart from the event, so the count holds with no handler too.
        var pending = Interlocked.Increment(ref _pending);
        PendingChanged?.Invoke(pending);
    }

    private async Task RunAsync()
    {
        try
        {
            await foreach (var job in _jobs.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                job.Status = JobStatus.Running;
                var clock = Stopwatch.StartNew();
                try
                {
                    await _handler(job, _stop.Token).ConfigureAwait(false);
                    // A handler may have marked the job failed itself.
                    if (job.Status == JobStatus.Running) job.Status = JobStatus.Done;
                }
                catch (Exception ex)
                {
                    job.Status = JobStatus.Failed;
                    job.Error = ex is OperationCanceledException ? "Cancelled." : ex.Message;
                    Log.Warn($"Snap job {job.Action} failed", ex);
                }
                job.DurationMs = clock.ElapsedMilliseconds;
                var pending = Interlocked.Decrement(ref _pending);
                PendingChanged?.Invoke(pending);
                JobFinished?.Invoke(job);
            }
        }
        catch (OperationCanceledException)
        {
            // Disposed: the jobs still waiting are dropped.
        }
    }

    /// <summary>Takes no more jobs, cancels the running one and waits for it to end. Idle, it
    /// completes at once, so a caller that blocks its thread on it is not kept waiting.</summary>
    public async ValueTask DisposeAsync()
    {
        _jobs.Writer.TryComplete();
        _stop.Cancel();
        if (Volatile.Read(ref _pending) == 0) return;
        await _worker.ConfigureAwait(false);
        _stop.Dispose();
    }
}
