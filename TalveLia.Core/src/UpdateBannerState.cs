/*
 * Holds the update banner's kind, text and visibility for the UI. Ready, Launching and Error each
 * set all three and show the banner, while the button labels are derived from the kind alone.
 */
namespace TalveLia.Core;

public sealed class UpdateBannerState
{
    public UpdateBannerKind State { get; private set; } = UpdateBannerKind.None;
    public string Text { get; private set; } = "";
    public bool Visible { get; private set; }
    /// <summary>
    /// Ready and Error get both a primary and a secondary label; Launching and None get empty
    /// labels.
    /// </summary>
    public string PrimaryLabel =>
        State == UpdateBannerKind.Ready ? "Установить сейчас" :
        State == UpdateBannerKind.Error ? "Повторить" : "";
    public string SecondaryLabel => State is UpdateBannerKind.Ready or UpdateBannerKind.Error ? "Позже" : "";

    public void Ready(string version)
    {
        State = UpdateBannerKind.Ready;
        Text = $"TalveLia {version} готов";
        Visible = true;
    }

    public void Launching()
    {
        State = UpdateBannerKind.Launching;
        Text = "Запуск установщика…";
        Visible = true;
    }

    public void Error(string message)
    {
        State = UpdateBannerKind.Error;
        Text = "Обновление не установлено: " + message;
        Visible = true;
    }

    public void Dismiss() => Visible = false;

    /// <summary>
    /// Hides the banner without clearing its kind or text.
    /// </summary>
    public void OnCheckStarted()
    {
        Visible = false;
    }

    public void OnNewCheckResult(bool hasPendingUpdate)
    {
        // A pending update leaves the current banner exactly as it is, hidden or not; otherwise
        // kind, text and visibility all reset.
        if (hasPendingUpdate) return;
        State = UpdateBannerKind.None;
        Text = "";
        Visible = false;
    }
}
