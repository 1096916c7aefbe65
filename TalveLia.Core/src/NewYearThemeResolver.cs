namespace TalveLia.Core;

/// <summary>
/// Определяет действующую тему по локальной календарной дате, не записывая её
/// в настройки пользователя.
/// </summary>
public sealed class NewYearThemeResolver
{
    private readonly Func<DateOnly> localDate;

    public NewYearThemeResolver(Func<DateOnly> localDate)
    {
        ArgumentNullException.ThrowIfNull(localDate);
        this.localDate = localDate;
    }

    /// <summary>
    /// The date is read on every call, so the result changes at the season boundary without a
    /// restart.
    /// </summary>
    public string Resolve(ViewSettings settings) =>
        NewYearThemeRules.EffectiveTheme(settings, localDate());
}

/// <summary>
/// Единая политика «Новогодний сезон»: автоматический выбор подставляет новогоднюю
/// тему по локальной календарной дате, но не записывает её в настройки пользователя.
/// Ручной новогодний выбор живёт в <see cref="ViewSettings.Theme"/> и выигрывает у
/// автоматики.
/// </summary>
public static class NewYearThemeRules
{
    public const string Fir = "fir";
    public const string Tangerine = "tangerine";

    public static bool IsNewYearTheme(string theme) =>
        theme == Fir || theme == Tangerine;

    /// <summary>
    /// Состояние декора. Пока журнал ещё не получил размер, новогодняя декорация
    /// не может быть нарисована; тема остаётся активной,
    /// а сам декор ожидает первой реальной раскладки.
    /// </summary>
    public static NewYearDecorationState DecorationState(
        string theme,
        bool enabled,
        double width) =>
        !enabled || !IsNewYearTheme(theme)
            ? NewYearDecorationState.Hidden
            : width < 2
                ? NewYearDecorationState.VisibleAwaitingLayout
                : NewYearDecorationState.Visible;

    /// <summary>
    /// Days 20–31 of month 12 and days 1–14 of month 1, inclusive, across the year change.
    /// </summary>
    public static bool IsNewYearSeason(DateOnly date) =>
        (date.Month == 12 && date.Day >= 20) || (date.Month == 1 && date.Day <= 14);

    /// <summary>
    /// Подсказка показывается только в новогодний сезон, пока включён автоматический
    /// выбор и выбрана обычная (не новогодняя и не пользовательская) тема.
    /// </summary>
    public static bool ShouldShowSeasonHint(ViewSettings settings, DateOnly date)
    {
        // The checks read only normalized settings.
        ViewSettings normalized = settings.Normalized();
        return IsNewYearSeason(date) && normalized.NewYearAuto
            && !IsNewYearTheme(normalized.Theme)
            && !ViewSettings.IsCustomTheme(normalized.Theme);
    }

    public static string EffectiveTheme(ViewSettings settings, DateOnly date)
    {
        var normalized = settings.Normalized();
        // Auto replaces only a regular theme; a manual New Year or custom theme is kept. The
        // settings object itself is not changed.
        return normalized.NewYearAuto && IsNewYearSeason(date)
            && !IsNewYearTheme(normalized.Theme) && !ViewSettings.IsCustomTheme(normalized.Theme)
                ? normalized.NewYearTheme
                : normalized.Theme;
    }

    /// <summary>
    /// Ручной выбор темы в палитре: выбранная новогодняя тема запоминается как
    /// новогодняя тема для автоматики; выбор обычной темы в новогодний сезон
    /// выключает автоматический выбор (ручной превосходит автоматику).
    /// </summary>
    public static ViewSettings ChooseTheme(
        ViewSettings settings, string theme, DateOnly date)
    {
        var normalized = settings.Normalized();
        // Unknown theme names fall back to "dark".
        normalized.Theme = ViewSettings.IsKnownTheme(theme) ? theme : "dark";
        if (IsNewYearTheme(normalized.Theme))
        {
            normalized.NewYearTheme = normalized.Theme;
        }
        else if (normalized.NewYearAuto && IsNewYearSeason(date))
        {
            // Picking a regular theme in season turns auto off. Outside the season auto stays on
            // and applies in the next season.
            normalized.NewYearAuto = false;
        }
        // Normalized again after the edits.
        return normalized.Normalized();
    }

    /// <summary>
    /// Число зажжённых ламп: по одной на каждую рабочую сессию, но не больше
    /// общего числа ламп.
    /// </summary>
    public static int TangerineLitLampCount(int workingSessions, int lampCount) =>
        lampCount <= 0 ? 0 : Math.Clamp(workingSessions, 0, lampCount);
}
