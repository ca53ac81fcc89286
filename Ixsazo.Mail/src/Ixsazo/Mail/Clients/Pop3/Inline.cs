// A stand-in for the hidden resource table that Pop3Client reads: its text is not reconstructed.
// Get returns the key itself, followed by the arguments separated by spaces.
namespace Ixsazo.Mail.Clients.Pop3;

internal static class Inline
{
    public static string Get(string key, params object[] args)
        => args == null || args.Length == 0 ? key : key + " " + string.Join(" ", args);
}
