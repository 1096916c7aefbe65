/*
 * Hosts the settings dialog. It edits a JSON round-trip copy of the caller's ClientSettings, lets
 * the user add, edit and delete connection profiles, pick a microphone and toggle voice input, and
 * reports the outcome through DialogResult and OwnServerRequested. Profile editing feeds the voice
 * section: selecting a profile, clearing the form or changing the address or token calls
 * ResetServerVoiceView. profileUpdatingUi keeps programmatic form filling from triggering that
 * reset through the change handler. The server and token of the source's selected profile decide
 * whether the session's voice client can be reused. Closing the window cancels all voice requests
 * and clears the secret box.
 */
using TalveLia.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace TalveLia.Desktop;

/// <summary>Окно настроек: профили подключения и голосовой ввод.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Opened by the help button and copied to the clipboard by the copy button; both paths also
    /// show it in Notice when they fail.
    /// </summary>
    private const string ConnectionHelpUrl = "https://connect-guide.example/connect/?platform=windows";

    /// <summary>Редактируемая копия настроек; существующий объект вызывающего кода не изменяется.</summary>
    public ClientSettings Settings { get; }
    /// <summary>Пользователь выбрал собственный сервер.</summary>
    public bool OwnServerRequested { get; private set; }
    /// <summary>
    /// Id of the profile loaded into the form; null means the next save creates a new profile, and
    /// Delete does nothing.
    /// </summary>
    private string? editingId;

    /// <summary>Отмена фоновых операций при закрытии окна.</summary>
    private readonly CancellationTokenSource voiceCts = new();
    /// <summary>Черновики формы по провайдерам текущего сеанса настроек (секреты не хранятся).</summary>
    private readonly Dictionary<string, VoiceProviderDraft> providerDrafts =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Last snapshot received from the server; it stays Empty until a load succeeds and returns to
    /// Empty on every reset.
    /// </summary>
    private VoiceConfigSnapshot serverVoiceState = VoiceConfigSnapshot.Empty;
    /// <summary>Голосовой клиент, созданный на подключённом сервере (если пользователь подключался).</summary>
    private readonly IVoiceConfigClient? initialVoiceClient;
    /// <summary>Эндпоинт и токен подключённого сеанса — для решения, тот ли сервер выбран сейчас.</summary>
    private readonly string? initialConnectedServer;
    /// <summary>
    /// Token of the profile that was selected when the window opened, compared with the form's
    /// token to reuse the session client.
    /// </summary>
    private readonly string? initialConnectedToken;
    /// <summary>Поколение операций с /v1/voice/config: устаревшие ответы и завершения проверки игнорируются.</summary>
    private CancellationTokenSource? voiceOpCts;
    /// <summary>
    /// Incremented by every new voice operation, every reset and on close; a result is applied only
    /// if its captured value still matches.
    /// </summary>
    private int voiceGeneration;
    /// <summary>
    /// True while a voice request is running; it disables the action buttons and blocks new
    /// requests.
    /// </summary>
    private bool voiceBusy;
    /// <summary>
    /// Provider id the form currently shows and the key for providerDrafts.
    /// </summary>
    private string currentProviderId = "aplogate";
    /// <summary>
    /// Set while code changes the provider combo or fills the form, so VoiceProviderSelected
    /// ignores those changes.
    /// </summary>
    private bool voiceUpdatingUi;
    /// <summary>Программное заполнение формы профиля — без сброса состояния голосового провайдера.</summary>
    private bool profileUpdatingUi;
    /// <summary>
    /// Set when the server refuses the voice configuration with a forbidden reply; cleared by a new
    /// load or a reset.
    /// </summary>
    private bool voiceForbidden;

    /// <param name="voiceClient">Тот же клиент, что уже использован для подключения сеанса (его владелец вне окна).</param>
    public SettingsWindow(ClientSettings source, bool firstRun = false,
        IVoiceConfigClient? voiceClient = null)
    {
        // Must run first so the named elements used below exist.
        InitializeComponent();
        if (firstRun) Intro.Visibility = Visibility.Visible;
        // Serialising and deserialising makes a deep copy, so deleting or editing profiles leaves
        // source untouched when the dialog is cancelled.
        Settings = System.Text.Json.JsonSerializer.Deserialize<ClientSettings>(
            System.Text.Json.JsonSerializer.Serialize(source))!;
        initialVoiceClient = voiceClient;
        // The selected profile of the source is taken as the connected session; if none matches,
        // both values stay null and the shared client is never reused.
        var current = source.Profiles.FirstOrDefault(p => p.Id == source.SelectedId);
        initialConnectedServer = current?.Server;
        initialConnectedToken = current?.Token;
        Preset.ItemsSource = VoiceDraft.Presets;
        Microphone.ItemsSource = MicrophoneRecorder.Devices();
        // Picks the saved microphone by id, or falls back to the first listed device.
        Microphone.SelectedItem = ((IEnumerable<MicrophoneChoice>)Microphone.ItemsSource)
            .FirstOrDefault(d => d.Id == source.MicrophoneDevice)
            ?? ((IEnumerable<MicrophoneChoice>)Microphone.ItemsSource).First();
        VoiceInputEnabledCheck.IsChecked = Settings.VoiceInputEnabled;
        UpdateVoiceEnabledHint();
        // The combo is filled under voiceUpdatingUi so no draft is captured, and the form is then
        // drawn explicitly.
        voiceUpdatingUi = true;
        VoiceProviderCombo.ItemsSource = VoiceProviderCatalog.All;
        VoiceProviderCombo.SelectedItem = VoiceProviderCatalog.TelmedexGate;
        currentProviderId = "aplogate";
        voiceUpdatingUi = false;
        ApplySelectedProviderUi();
        // Runs after the voice form is drawn, because an unmatched selection calls Clear, which
        // resets the voice view and redraws it.
        Refresh();
        UpdateVoiceStateSummary();
        Loaded += OnLoadedAsync;
        // Incrementing the generation drops any completion that arrives after closing. Both token
        // sources are cancelled and disposed, and the secret box is wiped.
        Closed += (_, _) =>
        {
            voiceGeneration++;
            voiceOpCts?.Cancel();
            voiceOpCts?.Dispose();
            voiceOpCts = null;
            VoiceSecretBox.Clear();
            voiceCts.Cancel();
            voiceCts.Dispose();
        };
    }

    /// <summary>Общий сеанс с сервером — загрузить состояние провайдера сразу.</summary>
    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        // Without a shared client there is no automatic load; the user has to press the reload
        // button.
        if (initialVoiceClient == null)
        {
            VoiceProviderStateText.Text =
                "Подключитесь к серверу или нажмите «Загрузить с сервера», чтобы получить настройки провайдера.";
            UpdateVoiceActionButtons();
            return;
        }
        await LoadVoiceConfigAsync();
    }

    private void ConnectionHelpClick(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the address in the default browser; any failure
        // shows the link so it can be copied.
        try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(ConnectionHelpUrl) { UseShellExecute = true }); }
        catch (Exception) { Notice.Text = $"Не удалось открыть браузер. Скопируйте ссылку: {ConnectionHelpUrl}"; }
    }

    private void CopyConnectionHelpClick(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(ConnectionHelpUrl); Notice.Text = "Ссылка на инструкцию скопирована."; }
        catch (Exception) { Notice.Text = $"Скопируйте ссылку вручную: {ConnectionHelpUrl}"; }
    }

    private void Refresh()
    {
        // A fresh array is assigned each time so the list shows changes to Settings.Profiles.
        Profiles.ItemsSource = Settings.Profiles.ToArray();
        Profiles.SelectedItem = Settings.Profiles.FirstOrDefault(p => p.Id == Settings.SelectedId);
        // No matching selection leaves the form empty, as it is for a new profile.
        if (Profiles.SelectedItem == null) Clear();
    }

    private void Clear()
    {
        // The flag keeps ConnectionTargetChanged from resetting the voice view for each field set
        // here.
        profileUpdatingUi = true;
        try
        {
            editingId = null; ProfileName.Text = "";
            Address.Text = "https://"; AccessToken.Clear(); Preset.SelectedItem = "default";
        }
        finally { profileUpdatingUi = false; }
        // Reset once after the fields are set, so the voice view always matches the now-empty
        // form.
        ResetServerVoiceView("Укажите профиль подключения и нажмите «Загрузить с сервера».");
    }

    private void ProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        if (Profiles.SelectedItem is not ConnectionProfile profile) return;
        profileUpdatingUi = true;
        try
        {
            editingId = profile.Id; ProfileName.Text = profile.Name;
            Address.Text = profile.Server; AccessToken.Password = profile.Token; Preset.SelectedItem = profile.Preset;
        }
        finally { profileUpdatingUi = false; }
        // The prompt depends on whether the selected profile matches the connected session.
        ResetServerVoiceView(IsSameAsConnectedProfile()
            ? "Нажмите «Загрузить с сервера», чтобы обновить настройки провайдера."
            : "Выбран другой профиль. Нажмите «Загрузить с сервера», чтобы получить настройки провайдера.");
    }

    private void ConnectionTargetChanged(object sender, RoutedEventArgs e)
    {
        // Ignores code-driven form filling and events that arrive before the window's elements
        // exist.
        if (profileUpdatingUi || VoiceAudioNotice == null) return;
        ResetServerVoiceView(
            "Адрес или токен подключения изменены. Нажмите «Загрузить с сервера», чтобы получить настройки провайдера.");
    }

    private void NewClick(object sender, RoutedEventArgs e)
    {
        // Deselecting first and then clearing leaves editingId null, so the next save creates a
        // profile.
        Profiles.SelectedItem = null; Clear(); ProfileName.Focus();
    }

    private void DeleteClick(object sender, RoutedEventArgs e)
    {
        if (editingId == null) return;
        // The stored profile name is preferred; the form text is used if the profile is not found.
        var name = Settings.Profiles.FirstOrDefault(p => p.Id == editingId)?.Name ?? ProfileName.Text;
        if (MessageBox.Show(this, $"Удалить профиль «{name}» и его сохранённый токен?",
            "TalveLia", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Removes the profile from the copy only; the caller sees the change after Apply.
        Settings.Remove(editingId);
        Refresh();
        Notice.Text = "Профиль удалён. Нажмите «Применить», чтобы сохранить изменения.";
    }

    private bool SaveCurrent()
    {
        try
        {
            // Validation failures from Upsert arrive as ArgumentException and are shown in Notice;
            // a missing preset becomes "default".
            Settings.Upsert(editingId, ProfileName.Text, Address.Text, AccessToken.Password,
                Preset.SelectedItem as string ?? "default");
            Refresh(); Notice.Text = "Профиль сохранён. Нажмите «Применить».";
            return true;
        }
        catch (ArgumentException ex) { Notice.Text = ex.Message; return false; }
    }

    private void SaveProfileClick(object sender, RoutedEventArgs e) => SaveCurrent();

    private void OwnServerClick(object sender, RoutedEventArgs e)
    {
        // A false DialogResult closes the dialog, and the caller checks OwnServerRequested.
        OwnServerRequested = true; DialogResult = false;
    }

    private void ApplyClick(object sender, RoutedEventArgs e)
    {
        // The form is saved first only if it holds an existing profile, a name or a token; a
        // failed save keeps the window open. A missing microphone choice is stored as -1.
        if (editingId != null || !string.IsNullOrWhiteSpace(ProfileName.Text) ||
            !string.IsNullOrWhiteSpace(AccessToken.Password)) { if (!SaveCurrent()) return; }
        Settings.MicrophoneDevice = (Microphone.SelectedItem as MicrophoneChoice)?.Id ?? -1;
        Settings.VoiceInputEnabled = VoiceInputEnabledCheck.IsChecked == true;
        DialogResult = true;
    }
}
