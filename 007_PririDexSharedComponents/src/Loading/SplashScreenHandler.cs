using System.Globalization;
using System.Text.Json;

namespace PririDex.SharedComponents.Loading;

/// <summary>
/// Controls the single login splash screen: its visibility, progress and text.
/// State changes are applied through a registered presenter: the 0% showing,
/// the per-second progress updates, and the completed hide.
/// </summary>
public class SplashScreenHandler
{
    private readonly SplashProgressSimulator _progressSimulator;

    public SplashScreenHandler()
        : this(true)
    {
    }

    internal SplashScreenHandler(bool enableTimer)
    {
        _progressSimulator = new SplashProgressSimulator(enableTimer);
    }

    private bool _isLoading = true;
    private bool _progressVisible;
    private int _progressValue;
    private string? _splashText;
    private ISplashPresenter? _presenter;

    /// <summary>Notified whenever the splash state changes.</summary>
    public Action<bool>? OnChange;

    /// <summary>
    /// The presenter that mirrors the splash. A registration while the splash is visible shows it
    /// at once with the current percentage and starts the simulation.
    /// </summary>
    public ISplashPresenter? Presenter
    {
        get => _presenter;
        set
        {
            _presenter = value;
            // A presenter set while hidden only waits; Show will start the simulation later.
            if (_presenter is not null && _isLoading)
            {
                InvokePresenter(presenter => presenter.Show());
                PublishCurrentPercent();
                StartSimulator();
            }
        }
    }

    public bool IsLoading
    {
        get
        {
            return _isLoading;
        }

        private set
        {
            _isLoading = value;

            OnChange?.Invoke(_isLoading);
        }
    }

    public bool ProgressVisible
    {
        get => _progressVisible;
        set
        {
            if (_progressVisible != value)
            {
                _progressVisible = value;
                // Passes the loading flag, like the other setters.
                OnChange?.Invoke(_isLoading);
            }
        }
    }

    public int ProgressValue
    {
        get => _progressValue;
        set
        {
            _progressValue = value;
            OnChange?.Invoke(_isLoading);
        }
    }

    public string? SplashText
    {
        get => _splashText;

        set
        {
            _splashText = value;
            try
            {
                // Only this setter catches a throwing OnChange, so the presenter still gets the
                // new text below.
                OnChange?.Invoke(_isLoading);
            }
            catch
            {
                // A render may throw, and the presenter is notified through its own update path.
            }

            PublishCurrentPercent();
        }
    }

    internal SplashProgressSimulator ProgressSimulator => _progressSimulator;

    /// <summary>
    /// Resets the progress to zero, marks the splash as visible, publishes the initial 0% to the
    /// registered presenter and starts the simulation.
    /// </summary>
    public void Show()
    {
        _progressSimulator.Reset();
        IsLoading = true;
        // 0% is sent before Show so the presenter never flashes the previous percentage.
        InvokePresenter(presenter => presenter.Update(0, _splashText));
        InvokePresenter(presenter => presenter.Show());
        StartSimulator();
    }

    /// <summary>
    /// Stops the simulation, hides the registered presenter and marks IsLoading=false.
    /// </summary>
    public void Close()
    {
        _progressSimulator.Stop();
        // Progress is hidden before IsLoading flips, so listeners never see loading off with
        // progress shown.
        ProgressVisible = false;
        InvokePresenter(presenter => presenter.Hide());
        IsLoading = false;
    }

    private void StartSimulator()
    {
        // The text is read on each tick, so a changed SplashText appears at the next update.
        _progressSimulator.Start(percent => InvokePresenter(presenter => presenter.Update(percent, _splashText)));
    }

    private void PublishCurrentPercent()
    {
        InvokePresenter(presenter => presenter.Update(_progressSimulator.CurrentPercent, _splashText));
    }

    private void InvokePresenter(Action<ISplashPresenter> operation)
    {
        // The presenter is read once so a concurrent change cannot null it between the check and
        // the call.
        var presenter = _presenter;
        if (presenter is null)
        {
            return;
        }

        try
        {
            operation(presenter);
        }
        catch
        {
            // A native bridge may throw while the page is being recreated. The simulator keeps
            // owning its clock and the next call can still restore a visible progress value.
        }
    }
}

public static class SplashUpdateScriptBuilder
{
    public static string Build(int percent, string? text)
    {
        var progress = percent.ToString(CultureInfo.InvariantCulture) + "%";
        var normalized = NormalizeStageText(text);
        // JSON serialisation quotes and escapes the text; null passes a script null that leaves
        // the element unchanged.
        var stageText = normalized is null ? "null" : JsonSerializer.Serialize(normalized);
        // Sets the --progress property and the stage text in one call.
        return
            "(function(p,t){document.documentElement.style.setProperty('--progress',p);" +
            "var e=document.querySelector('[data-splash-text]');if(e&&t!==null)e.textContent=t;})" +
            $"('{progress}',{stageText})";
    }

    /// <summary>
    /// Strips a trailing run of dots or ellipsis characters from the stage text.
    /// </summary>
    private static string? NormalizeStageText(string? text)
    {
        if (text is null)
            return null;

        // The trailing whitespace goes first so dots before it are reached; "Loading… " becomes
        // "Loading".
        return text.TrimEnd().TrimEnd('.', '…').TrimEnd();
    }
}
