namespace AprEngine.Services
{
    /// <summary>
    /// Licence state of the engine. Nothing in the product activates it, so it always runs as an
    /// evaluation copy: exports keep at most <see cref="EvaluationItemsPerFolder"/> items a folder.
    /// </summary>
    public static class LicenseManager
    {
        public const int EvaluationItemsPerFolder = 10;

        public static bool IsActivated() => false;

        public static int GetMaxItemsPerFolder() => EvaluationItemsPerFolder;

        public static string GetLicenseNotice() =>
            IsActivated() ? string.Empty : $"Evaluation mode: exports keep at most {GetMaxItemsPerFolder()} items per folder.";
    }
}
