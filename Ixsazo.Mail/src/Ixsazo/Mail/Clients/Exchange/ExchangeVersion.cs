namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>An enumeration of all versions of Exchange.</summary>
/// <revision>5 Feb 2026</revision>
public enum ExchangeVersion
{
	/// <summary>
	/// Declared oldest first, so ordering comparisons between versions rely on this sequence being
	/// kept.
	/// </summary>
	Exchange2007,
	Exchange2007_SP1,
	Exchange2010,
	Exchange2010_SP1,
	Exchange2010_SP2,
	Exchange2013,
	Exchange2016,
	Exchange2019,
	Office365
}
