namespace Ixsazo.Mail.Common;

/// <summary>Data file encryption types.</summary>
public enum PstEncryptionType : byte
{
    /// <summary>No encryption.</summary>
    None = 0,

    /// <summary>Encryption using a permute table.</summary>
    Permute = 1,

    /// <summary>Encryption using a cyclic table and permute table.</summary>
    Cyclic = 2
}
