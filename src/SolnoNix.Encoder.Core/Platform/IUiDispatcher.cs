namespace SolnoNix.Encoder.Core.Platform;

/// <summary>Marshals work onto the UI thread.</summary>
public interface IUiDispatcher
{
    /// <summary>Runs the action on the UI thread; blocks the caller until it has run.</summary>
    void Invoke(Action action);

    /// <summary>Runs the function on the UI thread and returns its result (blocking).</summary>
    T Invoke<T>(Func<T> func);

    /// <summary>Runs the action on the UI thread eventually; does not wait.</summary>
    void Post(Action action);

    /// <summary>A repeating timer whose <paramref name="tick"/> runs on the UI thread.</summary>
    IDisposable StartTimer(TimeSpan interval, Action tick);
}
