using System.Net.Http.Json;

namespace WelteTix;

/// <summary>
/// Signs in to the account, or creates it, and links this computer to it, in one request to the
/// licensing service the gate talks to.
/// </summary>
internal sealed class MarketFinderAccountOnboardingService
{
    /// <summary>
    /// A refusal throws InvalidOperationException whose message is the service's error code.
    /// </summary>
    public async Task CompleteAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        var device = await MarketFinderLicenseGate.PreparePairingAsync(cancellationToken).ConfigureAwait(false);
        using var response = await MarketFinderLicenseGate.Api.PostAsJsonAsync("api/v2/account/onboarding.php", new
        {
            email,
            password,
            device
        }, cancellationToken).ConfigureAwait(false);
        var result = await MarketFinderLicenseGate.ReadAsync<OnboardingResponse>(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || result?.Ok != true)
            throw new InvalidOperationException(result?.Error ?? "onboarding_failed");
    }

    private sealed class OnboardingResponse
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
    }
}
