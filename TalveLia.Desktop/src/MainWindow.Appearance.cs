/*
 * Builds the terminal appearance messages and keeps the view settings panel in step with
 * settings.View. Appearance messages go to both terminal views through Post and PostSecondary.
 * Every user choice follows the same path: copy the current ViewSettings with CopyView, change one
 * field, then pass the copy to SetView. SetView replaces settings.View, calls ApplyView and saves
 * once settingsLoaded is set. SyncViewPanel writes settings back into the controls while
 * syncingView is true, so the Checked and Click handlers ignore those writes. Installing or
 * deleting a custom theme clears the cached theme images and the last posted background key, so
 * the next appearance post sends the background again.
 */
#nullable disable
namespace TalveLia.Desktop
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Sends one of three payloads. If the background key changed or forceBackground is set,
        /// the full payload goes out with image data, or with a null background when the key is
        /// "none". If only the animation flag flipped, the payload carries just the new flag.
        /// Otherwise it carries font size, theme and contrast only. The version argument is checked
        /// against appearanceVersion after the image await, so a newer call's result wins.
        /// </summary>
        private async System.Threading.Tasks.Task PostAppearanceAsync(bool forceBackground, long version)
        {
            try
            {
                // A background can only come from a custom theme; with no custom theme, background
                // is null.
                var theme = RenderTheme; var custom = CurrentCustomTheme; var background = custom?.Definition.Decorations.TerminalBackground;
                // The requested animation is fed into animationDecision before reading Current, so
                // animate reflects this request.
                animationDecision.Update(RequestedTerminalAnimation); var animate = animationDecision.Current;
                // Example: a custom theme with id "aurora" and background image "snow.gif" gives
                // "aurora:snow.gif". With decorations switched off the key is "none" even when the
                // theme has a background. The key is never null.
                var backgroundKey = custom is not null && settings.View.NewYearDecorations && background is not null ? custom.Definition.Id + ":" + background.Image : "none";
                object imagePayload = null;
                // The key is compared with the last one posted, so an unchanged background is not
                // re-encoded; forceBackground bypasses this check.
                if (forceBackground || (backgroundKey != lastPostedTerminalBackgroundKey))
                {
                    if (background is not null && custom is not null && settings.View.NewYearDecorations)
                    {
                        // Both the animated and the static data URLs are built at the same clamped
                        // size. Because both were already sent, a later change of the animate flag
                        // alone can be posted without image data, as the else-if branch does.
                        var animatedTask = ThemeImageData.ToDataUrlAsync(custom, background, DisplayWidth(Terminal.ActualWidth), DisplayHeight(Terminal.ActualHeight), true);
                        var staticTask = ThemeImageData.ToDataUrlAsync(custom, background, DisplayWidth(Terminal.ActualWidth), DisplayHeight(Terminal.ActualHeight), false);
                        // ConfigureAwait(true) resumes on the captured context, where the
                        // following lines read settings and post messages.
                        await System.Threading.Tasks.Task.WhenAll(animatedTask, staticTask).ConfigureAwait(true);
                        // If another call bumped appearanceVersion during the await, this result
                        // is dropped before the last-posted state is updated, leaving that state
                        // for the newer call.
                        if (version != appearanceVersion) return;
                        imagePayload = new { animatedDataUrl = animatedTask.Result, staticDataUrl = staticTask.Result, animate, opacity = background.Opacity, fit = background.Fit };
                    }
                    // Recorded even when imagePayload stays null (key "none"), so an unchanged
                    // "none" key skips this branch next time.
                    lastPostedTerminalBackgroundKey = backgroundKey;
                    lastPostedTerminalAnimation = animate;
                    var payload = new { type = "appearance", fontSize = settings.View.FontSize, theme = Themes.Terminal(theme, custom), minimumContrastRatio = Themes.TerminalContrast(theme, custom), terminalBackground = imagePayload };
                    Post(payload); PostSecondary(payload);
                }
                else if (lastPostedTerminalAnimation is bool current && current != animate)
                {
                    lastPostedTerminalAnimation = animate;
                    // The pattern fails when lastPostedTerminalAnimation is null (nothing posted
                    // yet, or after the fallback), so that case skips this branch.
                    if (backgroundKey != "none")
                    {
                        // Only the animate flag is sent, because the image data for this key was
                        // already posted.
                        var payload = new { type = "appearance", fontSize = settings.View.FontSize, theme = Themes.Terminal(theme, custom), minimumContrastRatio = Themes.TerminalContrast(theme, custom), terminalBackground = (object)new { animate } };
                        Post(payload); PostSecondary(payload);
                    }
                    else { var payload = new { type = "appearance", fontSize = settings.View.FontSize, theme = Themes.Terminal(theme, custom), minimumContrastRatio = Themes.TerminalContrast(theme, custom) }; Post(payload); PostSecondary(payload); }
                }
                else { var payload = new { type = "appearance", fontSize = settings.View.FontSize, theme = Themes.Terminal(theme, custom), minimumContrastRatio = Themes.TerminalContrast(theme, custom) }; Post(payload); PostSecondary(payload); }
            }
            catch (System.Exception)
            {
                // Any failure resets the stored key to "none" and the animation to null. A later
                // call with a real background key then posts the image again, and the
                // animation-only branch is skipped until a full post records a flag.
                lastPostedTerminalBackgroundKey = "none";
                lastPostedTerminalAnimation = null;
                // The fallback uses the built-in "dark" theme, a contrast ratio of 1.0 and an
                // explicit null background.
                var fallback = new { type = "appearance", fontSize = settings.View.FontSize, theme = Themes.Terminal("dark", null), minimumContrastRatio = 1.0, terminalBackground = (object)null };
                Post(fallback); PostSecondary(fallback);
            }
        }

        /// <summary>
        /// Non-positive widths (e.g. a control not yet laid out) use 1024; results are clamped to
        /// 320–2048, so 3000.4 gives 2048 and 250 gives 320.
        /// </summary>
        private static int DisplayWidth(double value) => System.Math.Clamp((int)System.Math.Round(value > 0 ? value : 1024), 320, 2048);
        /// <summary>
        /// Same rule for height, using 768 as the default and a floor of 200.
        /// </summary>
        private static int DisplayHeight(double value) => System.Math.Clamp((int)System.Math.Round(value > 0 ? value : 768), 200, 2048);

        /// <summary>
        /// syncingView is reset in finally, even if a step throws, so the view handlers do not stay
        /// blocked. The custom themes panel is rebuilt first, so its radio buttons are included in
        /// the FindAll pass below.
        /// </summary>
        private void SyncViewPanel()
        {
            var v = settings.View; syncingView = true;
            try
            {
                SyncCustomThemesPanel();
                foreach (var rb in FindAll<System.Windows.Controls.RadioButton>(ViewPanel))
                {
                    // Tags are "group:value". Theme tags keep everything after "theme:" because
                    // custom theme tags contain a second colon: "theme:custom:abc" gives
                    // "custom:abc", where parts[1] would only be "custom".
                    var tag = (string)rb.Tag; var parts = tag.Split(':'); var themeValue = tag.StartsWith("theme:", System.StringComparison.Ordinal) ? tag["theme:".Length..] : parts[1];
                    // Booleans are compared lower-case, so Compact true matches a tag value of
                    // "true"; unknown groups are left unchecked.
                    rb.IsChecked = parts[0] switch
                    {
                        "theme" => v.Theme == themeValue,
                        "newYearTheme" => v.NewYearTheme == parts[1],
                        "font" => v.FontSize.ToString() == parts[1],
                        "compact" => v.Compact.ToString().ToLowerInvariant() == parts[1],
                        "side" => v.Sidebar == parts[1],
                        "sidebarView" => v.SidebarView == parts[1],
                        "status" => v.StatusBar.ToString().ToLowerInvariant() == parts[1],
                        "loadPlace" => v.LoadPlacement == parts[1],
                        "limitsPlace" => v.LimitsPlacement == parts[1],
                        "composer" => v.ComposerMode == parts[1],
                        "update" => settings.UpdateChannel == parts[1],
                        _ => false
                    };
                }
                // Check boxes with unknown tags keep their current state; the animation check box
                // is enabled only while decorations are on.
                foreach (var toggle in FindAll<System.Windows.Controls.CheckBox>(ViewPanel)) { if (toggle.Tag is string tag) { toggle.IsChecked = tag switch { "newYearAuto" => v.NewYearAuto, "newYearDecorations" => v.NewYearDecorations, "newYearAnimation" => v.NewYearAnimation, _ => toggle.IsChecked }; if (tag == "newYearAnimation") toggle.IsEnabled = v.NewYearDecorations; } }
                SidebarViewProjects.IsChecked = v.SidebarView == "projects"; SidebarViewStatus.IsChecked = v.SidebarView == "status"; SidebarViewTime.IsChecked = v.SidebarView == "time";
                SidebarDensityToggle.IsChecked = v.Compact;
                if (FleetDensityToggle is not null) FleetDensityToggle.IsChecked = v.FleetCompact;
                // If DetectPreset matches none of the three names, all preset buttons end up
                // unchecked.
                var preset = v.DetectPreset();
                if (PresetFocus is not null) PresetFocus.IsChecked = preset == "focus";
                if (PresetWork is not null) PresetWork.IsChecked = preset == "work";
                if (PresetOperator is not null) PresetOperator.IsChecked = preset == "operator";
                if (DockTabFleet is not null) DockTabFleet.IsChecked = v.RightDockTab == "fleet";
                if (DockTabSession is not null) DockTabSession.IsChecked = v.RightDockTab == "session";
                UpdateNewYearHint();
            }
            finally { syncingView = false; }
        }

        /// <summary>
        /// The panel is cleared first, then filled only from the cached list. With no cache, it
        /// starts a single background load, guarded by customThemesWarmStarted, and stays empty
        /// until that load calls SyncViewPanel again.
        /// </summary>
        private void SyncCustomThemesPanel()
        {
            if (CustomThemesPanel is null) return;
            CustomThemesPanel.Children.Clear();
            if (!themeStore.TryGetCachedList(out var themes))
            {
                if (!customThemesWarmStarted) { customThemesWarmStarted = true; _ = WarmCustomThemesAsync(); }
                return;
            }
            foreach (var theme in themes)
            {
                var row = new System.Windows.Controls.DockPanel { LastChildFill = true };
                // The theme id in Tag is what DeleteThemeClick reads back.
                var delete = new System.Windows.Controls.Button { Content = "Удалить тему", Tag = theme.Id, Margin = new System.Windows.Thickness(4, 0, 0, 0), Padding = new System.Windows.Thickness(5, 1, 5, 1), ToolTip = "Удалить тему" };
                delete.Click += DeleteThemeClick;
                System.Windows.Controls.DockPanel.SetDock(delete, System.Windows.Controls.Dock.Right);
                row.Children.Add(delete);
                // The tag "theme:custom:<id>" maps to the setting value "custom:<id>" in both
                // SyncViewPanel and ViewChoice.
                var radio = new System.Windows.Controls.RadioButton { Style = (System.Windows.Style)FindResource("Segment"), GroupName = "theme", Tag = "theme:custom:" + theme.Id, Content = theme.Name, ToolTip = "custom:" + theme.Id };
                radio.Checked += ViewChoice;
                row.Children.Add(radio);
                CustomThemesPanel.Children.Add(row);
            }
        }

        private async System.Threading.Tasks.Task WarmCustomThemesAsync()
        {
            // Once the list has been read, the panel is synced again unless the window is closing,
            // which fills it on a second pass.
            try { await themeStore.ListAsync().ConfigureAwait(true); if (!closing) SyncViewPanel(); }
            catch (System.Exception) { Status.Text = "Не удалось прочитать список пользовательских тем."; }
        }

        /// <summary>
        /// All failures are caught inside this async void handler and shown in the status bar or a
        /// dialog. Size checking, reading, validation and installation run on worker threads; cache
        /// resets and UI updates run back on the UI thread.
        /// </summary>
        private async void InstallThemeClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Темы TalveLia (*.aplotheme;*.zip)|*.aplotheme;*.zip|Все файлы (*.*)|*.*", CheckFileExists = true, Multiselect = false };
                if (dialog.ShowDialog(this) is not true) return;
                // The file size is checked before the archive is read; an oversize file raises the
                // key "archive_too_large", which ThemeErrorMessage turns into a message.
                var package = await System.Threading.Tasks.Task.Run(() => { if (new System.IO.FileInfo(dialog.FileName).Length > TalveLia.Core.TelmedexThemePackageReader.MaxArchiveBytes) throw new TalveLia.Core.TelmedexThemeException("archive_too_large"); return TalveLia.Core.TelmedexThemePackageReader.ReadFile(dialog.FileName); });
                // An existing folder named by the theme id under themeStore.Root counts as already
                // installed; declining the prompt leaves it untouched.
                if (System.IO.Directory.Exists(System.IO.Path.Combine(themeStore.Root, package.Definition.Id)) && System.Windows.MessageBox.Show("Тема «" + package.Definition.Name + "» уже установлена. Заменить её?", "TalveLia", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
                await System.Threading.Tasks.Task.Run(() => { ThemeImageData.ValidateForInstall(package); themeStore.Install(package); });
                ThemeImageData.InvalidateTheme(package.Definition.Id);
                // A null key never equals a computed key, so the next PostAppearanceAsync resends
                // the background. Clearing customThemesWarmStarted lets SyncViewPanel start a
                // fresh list load.
                customThemeCacheInitialized = false; lastPostedTerminalBackgroundKey = null;
                customThemesWarmStarted = false;
                SyncViewPanel(); Status.Text = "Тема «" + package.Definition.Name + "» установлена.";
            }
            catch (TalveLia.Core.TelmedexThemeException exception)
            {
                // The same message goes to an error dialog and to the status bar.
                var message = ThemeErrorMessage(exception.Key);
                System.Windows.MessageBox.Show(message, "TalveLia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); Status.Text = message;
            }
            catch (System.IO.IOException) { Status.Text = "Не удалось установить тему: ошибка чтения или записи файла."; }
            catch (System.Exception) { Status.Text = "Не удалось установить тему: непредвиденная ошибка проверки или записи файла."; }
        }

        private void ThemeAuthoringClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // UseShellExecute is required for Process.Start to open a URL with the system's
            // default handler.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ThemeAuthoringUrl) { UseShellExecute = true }); }
            catch (System.Exception) { Status.Text = "Не удалось открыть браузер. Скопируйте ссылку: https://themes.example/"; }
        }

        private void DeleteThemeClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is not System.Windows.Controls.Button button || button.Tag is not string themeId) return;
                // The loaded package is used only for the display name; if it is null, the raw id
                // is shown.
                var package = themeStore.TryLoad(themeId);
                if (System.Windows.MessageBox.Show("Удалить тему «" + (package?.Definition.Name ?? themeId) + "»?", "TalveLia", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
                themeStore.Delete(themeId);
                ThemeImageData.InvalidateTheme(themeId);
                customThemeCacheInitialized = false; lastPostedTerminalBackgroundKey = null;
                customThemesWarmStarted = false;
                // If the deleted theme was active, the view switches to "dark" through SetView,
                // which also saves; otherwise only the panel is refreshed.
                if (settings.View.Theme == "custom:" + themeId) { var next = CopyView(settings.View); next.Theme = "dark"; SetView(next); } else SyncViewPanel();
            }
            catch (System.Exception) { Status.Text = "Не удалось удалить тему. Проверьте доступ к папке тем."; }
        }

        /// <summary>
        /// Maps theme-reader error keys to user messages; any unlisted key gets a generic
        /// validation message.
        /// </summary>
        private static string ThemeErrorMessage(string key) => key switch
        {
            "not_archive" => "Файл темы не является ZIP-архивом.", "too_many_entries" => "Тема содержит слишком много файлов.",
            "unsafe_path" => "Тема содержит небезопасное имя файла.", "archive_too_large" => "Тема превышает допустимый размер.",
            "missing_theme_xml" => "В архиве нет theme.xml.", "xml_dtd" => "XML темы содержит запрещённый DOCTYPE.",
            "unsupported_version" => "Версия темы не поддерживается.", "bad_id" => "Недопустимый идентификатор темы.",
            "reserved_id" => "Это имя зарезервировано встроенной темой.", "bad_value" => "Тема содержит недопустимое значение.",
            "unknown_attribute" => "Тема содержит неизвестный элемент или атрибут.", "bad_xml" => "XML темы повреждён.",
            "bad_color" => "Цвет темы должен быть в формате #RRGGBB.", "missing_image" => "Изображение темы не найдено в архиве.",
            "bad_image_format" => "Формат изображения темы не соответствует PNG или GIF.", "image_too_large" => "Изображение темы превышает допустимый размер или разрешение.",
            _ => "Тема не прошла проверку."
        };

        private void UpdateNewYearHint() => NewYearHint.Visibility = TalveLia.Core.NewYearThemeRules.ShouldShowSeasonHint(settings.View, Today()) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// Example: tag "font:14" sets FontSize to 14. Theme choices go through ChooseTheme with
        /// today's date, so that rule decides the stored value. Any exception, such as an
        /// unparsable font value, sets the dark theme directly and applies it without saving.
        /// </summary>
        private void ViewChoice(object sender, System.Windows.RoutedEventArgs e)
        {
            if (syncingView || sender is not System.Windows.Controls.RadioButton button || button.Tag is not string tag) return;
            try
            {
                var parts = tag.Split(':'); var value = CopyView(settings.View);
                switch (parts[0])
                {
                    case "theme": value = TalveLia.Core.NewYearThemeRules.ChooseTheme(value, tag.Substring("theme:".Length), Today()); break;
                    case "newYearTheme": value.NewYearTheme = parts[1]; break;
                    case "font": value.FontSize = int.Parse(parts[1]); break;
                    // Picking a sidebar mode ends temporary sidebar mode.
                    case "side": value.Sidebar = parts[1]; temporarySidebar = false; break;
                    case "sidebarView": value.SidebarView = TalveLia.Core.SidebarBuilder.NormalizeView(parts[1]); break;
                    case "compact": value.Compact = parts[1] == "true"; break;
                    case "status": value.StatusBar = parts[1] == "true"; break;
                    case "loadPlace": value.LoadPlacement = parts[1]; break;
                    case "limitsPlace": value.LimitsPlacement = parts[1]; break;
                    case "composer": value.ComposerMode = parts[1]; break;
                }
                SetView(value);
            }
            catch (System.Exception)
            {
                settings.View.Theme = "dark"; Status.Text = "Не удалось выбрать тему. Включена тёмная тема."; ApplyView();
            }
        }

        /// <summary>
        /// "off" hides the composer and "compact" shrinks it and hides its labels; any other mode
        /// shows it at full size.
        /// </summary>
        private void ApplyComposerMode(string mode)
        {
            if (ComposerBorder is null) return;
            var off = mode == "off"; var compact = mode == "compact";
            ComposerBorder.Visibility = off ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            ComposerBorder.MinHeight = compact ? 34 : 44;
            ComposerBorder.Padding = compact ? new System.Windows.Thickness(8, 3, 8, 3) : new System.Windows.Thickness(10, 6, 10, 6);
            if (AttachLabel is not null) AttachLabel.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (CaptureLabel is not null) CaptureLabel.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// The preset is applied to a copy; the fleet is then opened or hidden to match
        /// FleetVisible, and opening it also needs api.
        /// </summary>
        private void PresetChoice(object sender, System.Windows.RoutedEventArgs e)
        {
            if (syncingView || sender is not System.Windows.Controls.RadioButton button || button.Tag is not string id) return;
            var value = CopyView(settings.View);
            value.ApplyPreset(id);
            temporarySidebar = false;
            SetView(value);
            if (value.FleetVisible && !fleetShowing && api is not null) FleetClick(this, new System.Windows.RoutedEventArgs());
            else if (!value.FleetVisible && fleetShowing) HideFleet();
        }

        private void FleetDensityClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var value = CopyView(settings.View); value.FleetCompact = FleetDensityToggle.IsChecked == true; SetView(value);
        }

        private async void DockTabChoice(object sender, System.Windows.RoutedEventArgs e)
        {
            if (syncingView || sender is not System.Windows.Controls.RadioButton rb || rb.Tag is not string tab) return;
            var value = CopyView(settings.View); value.RightDockTab = tab;
            // Set before SetView, so it is already updated when ApplyView runs.
            sessionPanelOpen = tab == "session";
            SetView(value);
            // The fleet tab opens the fleet when only the session panel was showing, as OpenRightDockTabAsync does.
            if (tab == "fleet" && !fleetShowing && api is not null) FleetClick(this, new System.Windows.RoutedEventArgs());
            // The session panel is refreshed only after the view has been applied.
            if (tab == "session") await RefreshSessionPanelAsync();
        }

        private async void SessionCrumbClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SessionForDetails is null) return;
            await OpenRightDockTabAsync("session");
        }

        private void CloseRightDockClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Closing the dock hides the fleet if it is showing; otherwise it only recomputes the
            // layout, with the session panel now closed.
            sessionPanelOpen = false;
            if (fleetShowing) HideFleet(); else ApplyFleetLayout();
        }

        private void QuotaSummaryClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (QuotaPopup is not null) QuotaPopup.IsOpen = !QuotaPopup.IsOpen;
        }

        private void TerminalFindClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // The find request goes only to the terminal that is currently selected.
            if (SecondarySelected) PostSecondary(new { type = "openFind" }); else Post(new { type = "openFind" });
        }

        private void CopySessionId()
        {
            var id = SessionForDetails?.SessionId; if (string.IsNullOrWhiteSpace(id)) return;
            // The status shows at most the first 8 characters: a 36-character id shows 8, a
            // shorter id is shown whole. ExternalException covers a clipboard held by another
            // process.
            try { System.Windows.Clipboard.SetText(id); Status.Text = "ID сессии " + id[..System.Math.Min(id.Length, 8)] + " скопирован."; }
            catch (System.Runtime.InteropServices.ExternalException) { Status.Text = "Буфер обмена занят."; }
        }
        private void CopySessionIdClick(object sender, System.Windows.RoutedEventArgs e) => CopySessionId();
        private void SessionIdClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => CopySessionId();
        private void VersionClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => CheckUpdatesClick(sender, e);
        private void SidebarDensityClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var next = CopyView(settings.View); next.Compact = SidebarDensityToggle.IsChecked == true; SetView(next);
        }

        private void ViewToggle(object sender, System.Windows.RoutedEventArgs e)
        {
            if (syncingView || sender is not System.Windows.Controls.CheckBox check || check.Tag is not string tag) return;
            var next = CopyView(settings.View);
            switch (tag) { case "newYearAuto": next.NewYearAuto = check.IsChecked == true; break;
                case "newYearDecorations": next.NewYearDecorations = check.IsChecked == true; break;
                case "newYearAnimation": next.NewYearAnimation = check.IsChecked == true; break;
                default: return; }
            SetView(next);
        }
        /// <summary>
        /// Field-by-field copy, so handlers can change the copy without touching settings.View
        /// before SetView. Any ViewSettings member not listed here takes its default value in the
        /// copy.
        /// </summary>
        private static TalveLia.Core.ViewSettings CopyView(TalveLia.Core.ViewSettings v) => new() { Theme = v.Theme, NewYearAuto = v.NewYearAuto, NewYearTheme = v.NewYearTheme, NewYearDecorations = v.NewYearDecorations, NewYearAnimation = v.NewYearAnimation, FontSize = v.FontSize, Compact = v.Compact, Sidebar = v.Sidebar, SidebarView = v.SidebarView, StatusBar = v.StatusBar, SidebarWidth = v.SidebarWidth, FleetWidth = v.FleetWidth, FleetVisible = v.FleetVisible, TerminalPaneWidth = v.TerminalPaneWidth, TerminalPaneVisible = v.TerminalPaneVisible, LoadPlacement = v.LoadPlacement, LimitsPlacement = v.LimitsPlacement, ComposerMode = v.ComposerMode, RightDockTab = v.RightDockTab, FleetCompact = v.FleetCompact };

        /// <summary>
        /// Nothing is written before settingsLoaded is set. Only cryptographic and IO failures are
        /// caught here; the view stays applied when saving fails.
        /// </summary>
        private void SetView(TalveLia.Core.ViewSettings next) { settings.View = next; ApplyView(); if (settingsLoaded) { try { SecretStore.SaveSettings(settings); } catch (System.Exception ex) when (ex is System.Security.Cryptography.CryptographicException or System.IO.IOException) { Status.Text = "Вид применён, но не сохранён на диск."; } } }
        /// <summary>
        /// Cycles full → rail → off → full; any other value goes to full.
        /// </summary>
        private void CycleSidebar() { var v = settings.View; temporarySidebar = false; var next = CopyView(v); next.Sidebar = v.Sidebar == "full" ? "rail" : v.Sidebar == "rail" ? "off" : "full"; SetView(next); }
        /// <summary>
        /// ApplyView runs only when temporary mode was actually on.
        /// </summary>
        private void EndTemporarySidebar() { if (!temporarySidebar) return; temporarySidebar = false; ApplyView(); }

        /// <summary>
        /// A null profile shows the add-server label. SetResourceReference keeps the dot bound to
        /// the brush resource, so it follows theme changes. Any state not listed uses Text3Brush
        /// and the "not connected" text.
        /// </summary>
        private void ShowServer(TalveLia.Core.ConnectionProfile profile, ServerState state)
        {
            ServerName.Text = profile?.Name ?? "Добавить сервер";
            string text;
            ServerDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                state == ServerState.Online ? "OkBrush" : state == ServerState.Connecting ? "WaitBrush" : state == ServerState.Failed ? "DangerBrush" : "Text3Brush");
            text = state == ServerState.Online ? "подключено" : state == ServerState.Connecting ? "подключение…" : state == ServerState.Failed ? "ошибка подключения" : "не подключено";
            ServerButton.ToolTip = profile is null ? "Серверы и доступы" : $"{profile.Name} · {profile.Server} · {text}";
        }
    }
}
