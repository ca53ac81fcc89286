namespace Ixsazo.Mail.Clients.Google;

/// <summary>
/// Specifies the comparison mode when filtering messages by size.
/// </summary>
public enum SizeComparison
{
	/// <summary>
	/// Find messages larger than the specified size.
	/// </summary>
	Larger,

	/// <summary>
	/// Find messages smaller than the specified size.
	/// </summary>
	Smaller
}
