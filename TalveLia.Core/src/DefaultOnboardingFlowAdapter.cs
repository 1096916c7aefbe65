/*
 * Runs the onboarding steps that contact a server: it checks an existing server's address and
 * token, discovers its agents, and creates the SSH installer. VerifyExistingServerAsync returns
 * failures as an unsuccessful result with a message instead of throwing. On success it returns the
 * summary from DiscoverAgentsAsync together with the parsed base address.
 */
namespace TalveLia.Core;

public sealed class DefaultOnboardingFlowAdapter : IOnboardingFlowAdapter
{
    public const string DefaultConnectionGuideUrl = "https://term.example/connect/?platform=windows";

    public DefaultOnboardingFlowAdapter(IManagedServerRentalAdapter? rentalAdapter = null)
    {
        // When no adapter is supplied, a PendingManagedServerRentalAdapter is used, so
        // RentalAdapter is never null.
        RentalAdapter = rentalAdapter ?? new PendingManagedServerRentalAdapter();
    }

    public bool SupportsSshInstaller => true;

    public string SshAdapterStatus =>
        "SSH.NET + OwnServerInstallers (проверка отпечатка ключа хоста включена)";

    public string ConnectionGuideUrl => DefaultConnectionGuideUrl;

    public IManagedServerRentalAdapter RentalAdapter { get; }

    public async Task<ExistingServerCheckResult> VerifyExistingServerAsync(
        string serverUrl,
        string apiToken,
        CancellationToken ct = default)
    {
        // This catch handles only ArgumentException from parsing. The address is checked before
        // the token, so a bad address is reported even when the token is also blank.
        ServerProfile profile;
        try
        {
            profile = ServerProfile.Parse(serverUrl);
        }
        catch (ArgumentException exc)
        {
            return new ExistingServerCheckResult(false, exc.Message, null, null);
        }

        if (string.IsNullOrWhiteSpace(apiToken))
        {
            return new ExistingServerCheckResult(false, "Укажите персональный API-токен сервера.", null, null);
        }

        try
        {
            // The client is disposed when the method leaves this block, so discovery has to finish
            // inside it.
            using var client = new ApiClient(profile, apiToken);
            var discovery = await DiscoverAgentsAsync(client, ct);
            return new ExistingServerCheckResult(true, "Подключение к серверу подтверждено.", discovery, profile.BaseUri.AbsoluteUri);
        }
        catch (ApiException exc)
        {
            return new ExistingServerCheckResult(false, exc.Message, null, null);
        }
        catch (ArgumentException exc)
        {
            return new ExistingServerCheckResult(false, exc.Message, null, null);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check comes back as a failed result, not as an exception.
            return new ExistingServerCheckResult(false, "Проверка подключения отменена.", null, null);
        }
        catch (Exception)
        {
            // Any other exception gets one generic message, and its own text is not shown.
            return new ExistingServerCheckResult(false, "Не удалось подключиться к серверу. Проверьте HTTPS-адрес, сертификат и сеть.", null, null);
        }
    }

    public OwnServer.IOwnServerInstaller CreateSshInstaller(string dataDirectory) =>
        OwnServer.OwnServerInstallers.Create(dataDirectory);

    public async Task<AgentDiscoverySummary> DiscoverAgentsAsync(ApiClient client, CancellationToken ct = default)
    {
        try
        {
            // The onboarding status is tried first, and its discovery property is used when the
            // response is an object. If the server returns 404, or the response has no such
            // property, the method falls back to the agent catalog. Other API errors propagate.
            var status = await client.OnboardingStatusAsync(ct);
            if (status.ValueKind == System.Text.Json.JsonValueKind.Object
                && status.TryGetProperty("discovery", out var discoveryJson))
                return AgentDiscoverySummary.BuildFromOnboardingJson(discoveryJson);
        }
        catch (ApiException ex) when (ex.Status == 404)
        {
        }

        var catalog = await client.AgentsAsync(ct);
        return AgentDiscoverySummary.BuildFromCatalog(catalog);
    }
}
