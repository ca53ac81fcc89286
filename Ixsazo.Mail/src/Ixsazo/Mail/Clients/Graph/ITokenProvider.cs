namespace Ixsazo.Mail.Clients.Graph;

/// <summary>
/// An interface for a class that can provide authentication tokens to the Office365Client.
/// </summary>
/// <remarks> 20 February 2026 </remarks>
public interface ITokenProvider
{
	/// <summary>
	/// Get access token; return null to not add Authorization header (e.g. for test/mock mode).
	/// </summary>
	string? GetAccessToken(bool forceRefresh = false);
	
	/// <summary>
	/// Asynchronously get access token; return null to not add Authorization header (e.g. for test/mock mode).
	/// </summary>
	Task<string?> GetAccessTokenAsync(bool forceRefresh = false, CancellationToken token = default);
}
