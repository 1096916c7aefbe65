/*
 * Pins the seasonal theme rules: the date window, how a resolver swaps in the chosen season theme
 * at display time, how picking a theme updates the remembered season theme and auto flag, and when
 * decorations and lamps show. Dates are injected through a clock delegate or passed directly, so
 * no test depends on the real calendar. The resolver reads settings without changing them, and
 * ChooseTheme returns settings that carry the choice.
 */
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public class NewYearThemeTests
{
    static readonly DateOnly Season = new(2025, 12, 31), Summer = new(2025, 7, 1);

    /// <summary>
    /// Both edges are inclusive and the window wraps the year end, so December 19 and January 15
    /// fall outside.
    /// </summary>
    [Theory]
    [InlineData(12, 19, false)]
    [InlineData(12, 20, true)]
    [InlineData(1, 14, true)]
    [InlineData(1, 15, false)]
    public void SeasonRunsFromDecember20ToJanuary14(int month, int day, bool expected) =>
        Assert.Equal(expected, NewYearThemeRules.IsNewYearSeason(new DateOnly(2026, month, day)));

    [Fact]
    public void ResolverSubstitutesSeasonThemeOnlyForRegularAutoThemes()
    {
        var date = Season;
        // The lambda captures the local variable, so reassigning date later moves the resolver's
        // clock without rebuilding the resolver.
        var resolver = new NewYearThemeResolver(() => date);
        var settings = new ViewSettings { Theme = "light", NewYearTheme = "tangerine" };
        // In season with auto on, a regular theme resolves to the stored season theme, while the
        // stored Theme stays "light".
        Assert.Equal("tangerine", resolver.Resolve(settings));
        Assert.Equal("light", settings.Theme);
        // A theme that is already seasonal, a custom theme, or auto turned off is returned
        // unchanged.
        Assert.Equal("fir", resolver.Resolve(new ViewSettings { Theme = "fir", NewYearTheme = "tangerine" }));
        Assert.Equal("custom:snow", resolver.Resolve(new ViewSettings { Theme = "custom:snow" }));
        Assert.Equal("light", resolver.Resolve(new ViewSettings { Theme = "light", NewYearAuto = false }));
        Assert.True(NewYearThemeRules.ShouldShowSeasonHint(settings, date));
        date = Summer;
        Assert.Equal("light", resolver.Resolve(settings));
        Assert.False(NewYearThemeRules.ShouldShowSeasonHint(settings, date));
    }

    [Fact]
    public void ChoosingThemeRemembersSeasonThemeOrTurnsAutoOffInSeason()
    {
        var picked = NewYearThemeRules.ChooseTheme(new ViewSettings(), "tangerine", Summer);
        Assert.Equal(("tangerine", "tangerine", true), (picked.Theme, picked.NewYearTheme, picked.NewYearAuto));
        // Picking a regular theme in season turns auto off so the choice is not overridden, while
        // in summer auto stays on. An unknown name falls back to dark.
        Assert.False(NewYearThemeRules.ChooseTheme(new ViewSettings(), "light", Season).NewYearAuto);
        Assert.True(NewYearThemeRules.ChooseTheme(new ViewSettings(), "light", Summer).NewYearAuto);
        Assert.Equal("dark", NewYearThemeRules.ChooseTheme(new ViewSettings(), "neon", Summer).Theme);
    }

    [Fact]
    public void DecorationWaitsForLayoutAndLampsFollowWorkingSessions()
    {
        // Decorations need both a season theme and a true flag. With both set, a third value of
        // 1.5 still awaits layout, while 2 shows them. With 5 lamps, 0 and 3 working sessions
        // light 0 and 3 lamps, and a negative first argument lights none.
        Assert.Equal(NewYearDecorationState.Hidden, NewYearThemeRules.DecorationState("fir", false, 100));
        Assert.Equal(NewYearDecorationState.Hidden, NewYearThemeRules.DecorationState("dark", true, 100));
        Assert.Equal(NewYearDecorationState.VisibleAwaitingLayout, NewYearThemeRules.DecorationState("tangerine", true, 1.5));
        Assert.Equal(NewYearDecorationState.Visible, NewYearThemeRules.DecorationState("fir", true, 2));
        Assert.Equal((0, 3, 0), (NewYearThemeRules.TangerineLitLampCount(5, 0), NewYearThemeRules.TangerineLitLampCount(5, 3), NewYearThemeRules.TangerineLitLampCount(-1, 3)));
    }
}
