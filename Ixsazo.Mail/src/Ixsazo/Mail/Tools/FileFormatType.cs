/*
 * Detected file formats; Unknown is 0, so a default-initialized value reads as Unknown.
 */
namespace Ixsazo.Mail.Tools
{
    public enum FileFormatType
    {
        Unknown,
        Msg,
        Eml,
        Mht,
        Emlx,
        Ics,
        Vcf,
        Ost,
        Pst,
        Tnef,
        Mbox,
        Oft,
        Olm,
        Tgz,
        Nsf
    }
}
