/*
 * Models an e-mail address with an optional display name, and a list of addresses that can be
 * filled from one delimited string and rendered back as comma-separated text.
 */
using System.Collections.ObjectModel;

namespace Ixsazo.Mail.Mime;

/// <summary>
/// MailAddress implementation mirroring System.Net.Mail.MailAddress
/// </summary>
public class MailAddress
{
    private string _address;
    private string _displayName;

    public string Address { get => _address; set => _address = value; }
    public string DisplayName { get => _displayName; set => _displayName = value; }
    /// <summary>
    /// Splits on every '@' and keeps the first two pieces, so "a@b@c" gives User "a" and Host "b";
    /// without '@' the whole address is the user and Host is empty.
    /// </summary>
    public string User => Address.Contains('@') ? Address.Split('@')[0] : Address;
    public string Host => Address.Contains('@') ? Address.Split('@')[1] : string.Empty;

    public MailAddress(string address) : this(address, string.Empty)
    {
    }

    public MailAddress(string address, string displayName)
    {
        Address = address ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
    }

    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(DisplayName) ? Address : $"\"{DisplayName}\" <{Address}>";
    }

    public static implicit operator MailAddress(string address) => new MailAddress(address);
}

/// <summary>
/// MailAddressCollection implementation mirroring System.Net.Mail.MailAddressCollection
/// </summary>
public class MailAddressCollection : Collection<MailAddress>
{
    public void Add(string address)
    {
        if (string.IsNullOrWhiteSpace(address)) return;
        // Each ';' or ',' starts a new entry and blank pieces are dropped, so "a@x; b@y,," adds
        // two addresses.
        string[] parts = address.Split([';', ',']);
        foreach (string p in parts)
        {
            string trim = p.Trim();
            if (!string.IsNullOrEmpty(trim)) Add(new MailAddress(trim));
        }
    }

    public override string ToString()
    {
        return string.Join(", ", this.Select(a => a.ToString()));
    }
}
