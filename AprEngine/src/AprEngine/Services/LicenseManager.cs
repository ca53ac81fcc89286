namespace AprEngine.Services
{
    /// <summary>
    /// Licence state of the engine. Nothing in the product activates it, so it always runs as an
    /// evaluation copy: exports keep at most ten items a folder.
    /// </summary>
    public static class LicenseManager
    {
        private const int EvaluationItemsPerFolder = 10;

        public static bool IsActivated() => false;

        public static int GetMaxItemsPerFolder() => EvaluationItemsPerFolder;
    }
}
