namespace Ixsazo.Mail.Clients.Graph;

/// <summary>
/// Hands out one fixed bearer token, as obtained by the caller; it is never refreshed.
/// </summary>
public class StaticTokenProvider : ITokenProvider
{
	private readonly string accessToken;

	/// <summary>Creates a provider for the given bearer token.</summary>
	public StaticTokenProvider(string accessToken) => this.accessToken = accessToken;

	/// <inheritdoc />
	public string? GetAccessToken(bool forceRefresh = false) => accessToken;

	/// <inheritdoc />
	public Task<string?> GetAccessTokenAsync(bool forceRefresh = false, CancellationToken token = default) =>
		Task.FromResult<string?>(accessToken);
}
