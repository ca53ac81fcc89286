/*
 * Declares plain enums for the export target formats and for the ways a PST output can be saved.
 */
namespace AprEngine.Services
{
    // ── Export Formats ──
    public enum ExportFormat
    {
        PST,
        MSG,
        EML,
        PDF,
        HTML,
        RTF,
        MBOX,
        Office365,
        LiveExchange,
        ExistingProfile
    }

    // ── PST Save Options ──
    public enum PstSaveOption
    {
        SaveNormally,
        CompactAndSave,
        SplitAndSave
    }
}
