/*
 * Declares the awaitable monitoring callbacks and makes explicit disposal stop any running folder
 * monitor before the base client disposes.
 */
namespace Ixsazo.Mail.Clients.Imap;


public delegate Task ImapMonitoringEventHandler(object sender, ImapMonitorEventArgs args);

public delegate Task ImapMonitoringErrorEventHandler(object sender, Exception ex);

public partial class ImapClient : EmailClient
{
	protected override void Dispose(bool disposing)
	{
		if (disposing)
			StopMonitoring();
		base.Dispose(disposing);
	}
}
