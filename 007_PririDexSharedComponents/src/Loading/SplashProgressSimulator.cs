using System.Text.Json;

namespace PririDex.SharedComponents.Loading;

/// <summary>
/// Owns the clock used by the login splash screen: the percentage advances by a pseudo-random
/// amount once per second until it reaches 99, and is reset to zero when a Show begins.
/// </summary>
public sealed class SplashProgressSimulator : IDisposable
{
    private const int TickIntervalMs = 1000;
    private readonly bool _timerEnabled;
    private readonly object _sync = new();
    private Timer? _timer;
    private Action<int>? _onTick;
    private int _generation;

    public SplashProgressSimulator()
        : this(true)
    {
    }

    internal SplashProgressSimulator(bool enableTimer)
    {
        _timerEnabled = enableTimer;
    }

    /// <summary>The most recently computed percentage; read by a presenter that has just subscribed.</summary>
    public int CurrentPercent { get; private set; }

    public void Reset()
    {
        lock (_sync)
        {
            CurrentPercent = 0;
            // A reset also drops a tick in flight, so an old value cannot overwrite the new 0%.
            _generation++;
        }
    }

    /// <summary>
    /// Runs the timer until <see cref="Stop"/> or <see cref="Dispose"/>; each tick passes the
    /// computed percentage to the callback.
    /// </summary>
    public void Start(Action<int> onTick)
    {
        ArgumentNullException.ThrowIfNull(onTick);

        lock (_sync)
        {
            _timer?.Dispose();
            _onTick = onTick;
            // A new generation makes any tick already in flight skip its callback.
            _generation++;
            _timer = _timerEnabled
                ? new Timer(state => ((SplashProgressSimulator)state!).AdvanceTick(), this, TickIntervalMs, TickIntervalMs)
                : null;
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            _timer?.Dispose();
            _timer = null;
            _onTick = null;
        }
    }

    /// <summary>
    /// One timer tick. Computes the next percentage under the lock, invokes the callback outside
    /// it, and suppresses any exception so that the shared timer thread never dies because a
    /// render throws.
    /// </summary>
    /// <remarks>
    /// The generation is re-compared under the lock before the invocation, so a Stop/Start
    /// between computing the percentage and invoking the callback skips the stale callback.
    /// </remarks>
    internal int AdvanceTick()
    {
        Action<int>? callback;
        int percent, generation;
        lock (_sync)
        {
            if (_onTick is null)
            {
                return CurrentPercent;
            }
            // Steps are 1 to 3 points, so from zero the bar takes at least 33 ticks, about half a
            // minute, to reach 99.
            CurrentPercent += Random.Shared.Next(1, 4);
            // It stops at 99 so that only Close ends the splash; the bar never shows 100 while
            // loading.
            if (CurrentPercent >= 99)
            {
                CurrentPercent = 99;
            }
            percent = CurrentPercent;
            callback = _onTick;
            generation = _generation;
        }
        // Re-checked because Start or Reset may have bumped the generation since the percentage
        // was taken.
        lock (_sync)
        {
            if (generation != _generation || _onTick is null)
            {
                return CurrentPercent;
            }
        }
        try
        {
            callback(percent);
        }
        catch
        {
            // A render is allowed to throw; the timer keeps running.
        }
        return percent;
    }

    public void Dispose() => Stop();
}
