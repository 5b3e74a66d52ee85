namespace PririDex.SharedComponents.Loading;

/// <summary>
/// Shows the splash outside the Blazor tree (e.g. a native overlay of the host app): the
/// SplashScreenHandler mirrors its show, progress and hide to the registered presenter.
/// </summary>
public interface ISplashPresenter
{
    void Show();

    void Update(int percent, string text);

    void Hide();
}
