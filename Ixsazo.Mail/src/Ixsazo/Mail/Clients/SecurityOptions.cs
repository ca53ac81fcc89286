namespace Ixsazo.Mail.Clients;

/// <summary>SSL/TLS security options for email clients.</summary>
[Flags]
public enum SecurityOptions
{
	/// <summary>No encryption.</summary>
	None = 0x0001,
	
	/// <summary>SSL explicit (STARTTLS).</summary>
	SSLExplicit = 0x0002,
	
	/// <summary>SSL implicit (immediate TLS).</summary>
	SSLImplicit = 0x0004,
	
	/// <summary>SSL auto-detect.</summary>
	SSLAuto = SSLExplicit | SSLImplicit,
	
	/// <summary>Automatic security selection.</summary>
	Auto = None | SSLAuto
}
