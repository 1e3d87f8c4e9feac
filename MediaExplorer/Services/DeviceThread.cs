using System.Collections.Concurrent;

namespace MediaExplorer.Services;

/// <summary>
/// One dedicated thread for every call into the device, taken in order. The device's
/// connection belongs to the thread that opened it, so nothing else touches it.
/// </summary>
public sealed class DeviceThread : IDisposable
{
    private readonly BlockingCollection<Action> _work = new();
    private readonly Thread _thread;

    public DeviceThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Device" };
        _thread.Start();
    }

    /// <summary>Runs the work on the device thread; a cancelled token skips work not yet started.</summary>
    public Task<T> InvokeAsync<T>(Func<CancellationToken, T> work, CancellationToken cancellationToken = default)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Step()
        {
            if (cancellationToken.IsCancellationRequested) { result.TrySetCanceled(cancellationToken); return; }
            try { result.TrySetResult(work(cancellationToken)); }
            catch (OperationCanceledException ex) { result.TrySetCanceled(ex.CancellationToken); }
            catch (Exception ex) { result.TrySetException(ex); }
        }
        try { _work.Add(Step); }
        catch (InvalidOperationException) { result.TrySetException(new ObjectDisposedException(nameof(DeviceThread))); }
        return result.Task;
    }

    private void Run()
    {
        foreach (Action step in _work.GetConsumingEnumerable()) step();
    }

    public void Dispose()
    {
        _work.CompleteAdding();
        if (Thread.CurrentThread != _thread) _thread.Join(TimeSpan.FromSeconds(2));
    }
}
