using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Ixsazo.Mail.Clients;
using StringTables;

namespace Ixsazo.Mail.Clients.Imap
{
	#region Imap Client
	public partial class ImapClient : EmailClient, IImapClient, IDisposable
	{
		#region Public Methods and Operators

		/// <summary>
		/// 	<para>
		/// 		Gets the list of capabilities supported by the server.
		/// 	</para>
		/// </summary>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>The supported capabilities.</returns>
		public async Task<string[]> GetCapabilitiesAsync(CancellationToken cancellationToken)
		{
			// Connects and logs in first when there is no authenticated session yet.
			await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);
			string tag = NextTag();
			await SendLineAsync(tag + StringTable.fyb()).ConfigureAwait(false);
			var (lines, status) = await ReadTaggedResponseAsync(tag).ConfigureAwait(false);
			CheckTaggedStatus(status, StringTable.fyc(), tag);
			// The cached set is cleared only after the status check passes, so a failed request
			// leaves the earlier capabilities in place. Duplicate tokens collapse only if
			// capabilitySet is a set type.
			capabilitySet.Clear();
			foreach (string line in lines)
			{
				if (line.StartsWith(StringTable.fyd(), StringComparison.OrdinalIgnoreCase))
				{
					// Skips the first 12 characters of the matching line, so the prefix checked
					// above must be exactly 12 characters long. Tokens are split on single spaces,
					// and empty entries are dropped.
					string[] capabilities = line.Substring(12).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string capability in capabilities)
					{
						capabilitySet.Add(capability.Trim());
					}
				}
			}
			return capabilitySet.ToArray();
		}
		#endregion

		/// <summary>
		/// Removes CR and LF so a folder name cannot end the command line early and start a second
		/// command. Null passes through as null.
		/// </summary>
		private static string StripLineBreaks(string value)
		{
			return value?.Replace("\r", string.Empty).Replace("\n", string.Empty);
		}
	}
	#endregion
}
