/*
 * Represents the store-level record of a data file: a display name, a record key, password
 * settings and a property bag keyed by tag. Item counting walks the data file's folder tree from
 * its root, and display-name changes are pushed to the root folder as well. Passwords are never
 * kept. Only a CRC-32 of their ASCII bytes is stored, and a candidate is checked by recomputing
 * that value.
 */
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.DataFile;

public class MessageStore
{
    private readonly OutlookDataFile dataFile;
    /// <summary>
    /// One entry per tag, so setting a property with an existing tag replaces the earlier one.
    /// </summary>
    private readonly Dictionary<uint, MailApiProperty> properties = [];

    private string displayName = "Mailbox";
    public string DisplayName
    {
        get => displayName;
        set => displayName = value;
    }

    private Guid recordKey;
    public Guid RecordKey
    {
        get => recordKey;
        internal set => recordKey = value;
    }

    private bool isPasswordProtected;
    public bool IsPasswordProtected
    {
        get => isPasswordProtected;
        set => isPasswordProtected = value;
    }

    private uint passwordCrc;
    public uint PasswordCrc
    {
        get => passwordCrc;
        set => passwordCrc = value;
    }

    public IReadOnlyDictionary<uint, MailApiProperty> Properties => properties;

    internal MessageStore(OutlookDataFile dataFile)
    {
        this.dataFile = dataFile ?? throw new ArgumentNullException(nameof(dataFile));
        // A fresh key is made for every instance, and the internal setter lets other code in the
        // assembly replace it.
        RecordKey = MailApiEntryId.GenerateStoreGuid();
    }

    public void SetProperty(MailApiProperty property)
    {
        if (property == null) throw new ArgumentNullException(nameof(property));
        properties[property.Tag] = property;
    }

    public MailApiProperty GetProperty(uint tag)
    {
        // A missing tag gives null rather than throwing.
        return properties.TryGetValue(tag, out var property) ? property : null;
    }

    public bool RemoveProperty(uint tag)
    {
        return properties.Remove(tag);
    }

    public int GetTotalItemsCount()
    {
        return CountItemsInFolder(dataFile.RootFolder);
    }

    private static int CountItemsInFolder(DataFolder folder)
    {
        // A folder's own ContentCount plus the totals of its subfolders. For example, a root with
        // 3 items and subfolders holding 5 and 2 gives 10.
        var count = folder.ContentCount;
        foreach (var subFolder in folder.GetSubFolders())
        {
            count += CountItemsInFolder(subFolder);
        }
        return count;
    }

    public void ChangeDisplayName(string newDisplayName)
    {
        if (string.IsNullOrWhiteSpace(newDisplayName))
        {
            throw new ArgumentException("Display name cannot be empty", nameof(newDisplayName));
        }
        DisplayName = newDisplayName;
        // The root folder is renamed with the store so both show the same name. Blank input throws
        // before either one changes.
        dataFile.RootFolder.DisplayName = newDisplayName;
    }

    public void ChangePassword(string newPassword)
    {
        // A null or empty password turns protection off and zeroes the stored CRC.
        if (string.IsNullOrEmpty(newPassword))
        {
            IsPasswordProtected = false;
            PasswordCrc = 0;
            return;
        }

        // ASCII encoding turns each non-ASCII character into '?', so passwords that differ only in
        // such characters give the same CRC.
        var passwordBytes = System.Text.Encoding.ASCII.GetBytes(newPassword);
        PasswordCrc = Archives.Crc32.ComputeCrc32(passwordBytes, 0, passwordBytes.Length, 0u);
        IsPasswordProtected = true;
    }

    public bool IsPasswordValid(string password)
    {
        // An unprotected store accepts any input, including null.
        if (!IsPasswordProtected) return true;
        if (string.IsNullOrEmpty(password)) return false;

        var passwordBytes = System.Text.Encoding.ASCII.GetBytes(password);
        uint calculatedCrc = Archives.Crc32.ComputeCrc32(passwordBytes, 0, passwordBytes.Length, 0u);
        return calculatedCrc == PasswordCrc;
    }
}
