using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using AprEngine.Models;
using AprEngine.Services;
using Export;

namespace AprEngine.Core
{
    // ═══════════════════════════════════════════════════════════════════════════
    // APR ENGINE PUBLIC FACADE — AdvancedOutlookRepairV2 core engine facade.
    // Provides clean public interface components invoking backend PST parsing,
    // file discovery, and multi-format export pipelines.
    // ═══════════════════════════════════════════════════════════════════════════
    public class AprRecoveryEngine
    {
        // Engine Branding
        public const string EngineName = "APR Engine (Advanced Outlook Recovery)";
        public const string EngineVersion = "2.0.0";
        public const string EngineAuthor = "BelmeRen";
        public const string EngineCopyright = "Copyright © 2024-2026 BelmeRen. All rights reserved.";

        private readonly RecoveryScanner _parserService;
        private readonly ForensicCarver _carverService;
        private readonly OutlookExporter _exportService;
        private OutlookLocator? _detectorService;

        /// <summary>
        /// The locator is built only on Windows; on other platforms it stays null until a
        /// Windows-only method creates it.
        /// </summary>
        public AprRecoveryEngine()
        {
            _parserService = new RecoveryScanner();
            _carverService = new ForensicCarver();
            _exportService = new OutlookExporter();
            
            if (OperatingSystem.IsWindows())
                _detectorService = new OutlookLocator();
        }

        /// <summary>
        /// Asynchronously scans and recovers data from an Outlook PST file.
        /// </summary>
        /// <param name="filePath">Absolute path to target PST file.</param>
        /// <param name="mode">Fast scan or Extensive scan.</param>
        /// <param name="progress">IProgress reporter callback for UI progress updates.</param>
        /// <param name="ct">CancellationToken to halt processing.</param>
        /// <returns>ScanResult containing complete folder structure and recovered items.</returns>
        public async Task<ScanResult> ScanAsync(
            string filePath, 
            ScanMode mode = ScanMode.ExtensiveScan,
            IProgress<ScanProgressReport>? progress = null,
            CancellationToken ct = default)
        {
            // A null progress is replaced with a no-op reporter so the scanner never has to test
            // for null.
            return await _parserService.ScanAsync(filePath, mode, progress ?? new Progress<ScanProgressReport>(), ct);
        }

        /// <summary>
        /// Low-level direct fallback carver.
        /// </summary>
        public async Task<FolderItem> CarveForensicDirectAsync(
            string filePath, 
            ScanMode mode = ScanMode.ExtensiveScan,
            IProgress<ScanProgressReport>? progress = null,
            CancellationToken ct = default)
        {
            // Unlike ScanAsync, progress is passed through as given, so the carver receives null
            // when the caller supplies none.
            return await _carverService.CarveAsync(filePath, mode, progress, ct);
        }

        /// <summary>
        /// Detects installed Outlook profiles and available data.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public List<OutlookProfileInfo> DetectOutlookProfiles()
        {
            // Created lazily here as well as in the constructor, because the field is null when
            // the engine was built off Windows; these methods are marked Windows-only.
            if (_detectorService == null) _detectorService = new OutlookLocator();
            return _detectorService.DetectExistingProfiles();
        }

        /// <summary>
        /// Discovers PST/OST files under the target root directory.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task<List<DiscoveredFileItem>> SearchFilesAsync(
            string rootDirectory, 
            bool searchSubdirectories = true,
            IProgress<string>? progress = null, 
            CancellationToken ct = default)
        {
            // Same lazy creation as DetectOutlookProfiles, so either method works first.
            if (_detectorService == null) _detectorService = new OutlookLocator();
            return await _detectorService.SearchFilesInDirectoryAsync(rootDirectory, searchSubdirectories, progress, ct);
        }

        /// <summary>
        /// Exports scanned items to the target formats.
        /// </summary>
        public async Task<int> ExportAsync(
            ScanResult scanResult, 
            ExportOptions options, 
            IProgress<ExportProgressReport>? progress = null, 
            CancellationToken ct = default)
        {
            // A null progress is swapped for a no-op reporter, as in ScanAsync.
            return await _exportService.ExportScanResult(scanResult, options, progress ?? new Progress<ExportProgressReport>(), ct);
        }
    }
}
