/*
 * Finds Outlook data in two independent ways. DetectExistingProfiles reads the current user's
 * Office registry key, visits each version-named subkey that has an Outlook profile list, and
 * collects each profile's data-file paths from all of its sections. SearchFilesInDirectoryAsync
 * walks a directory on a worker thread and keeps only .pst and .ost files, with their size and
 * time. Progress is reported once per match. The two methods share no state and can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AprEngine.Models;
using Microsoft.Win32;

namespace AprEngine.Services
{
    /// <summary>
    /// Finds Outlook data: the profiles in the Windows registry, and .pst/.ost files under a folder
    /// (a plain file walk, which runs on any platform).
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class OutlookLocator
    {
        /// <summary>
        /// Only the current user's hive is read; machine-wide keys are not searched.
        /// </summary>
        private const string OfficeKey = @"Software\Microsoft\Office";
        // MAPI profile sections keep a PST's path as PR_PST_PATH and an OST's as
        // PR_PROFILE_OFFLINE_STORE_PATH (Unicode string values).
        private static readonly string[] DataFileValues = { "001f6700", "001f6610" };

        /// <summary>
        /// Gives an empty list when the Office key is missing. Profiles without any data-file value
        /// are still listed.
        /// </summary>
        public List<OutlookProfileInfo> DetectExistingProfiles()
        {
            var profiles = new List<OutlookProfileInfo>();
            using var office = Registry.CurrentUser.OpenSubKey(OfficeKey);
            if (office == null) return profiles;

            // Only subkeys that parse as a version, such as "16.0", are visited. A name such as
            // "Common" fails Version.TryParse and is skipped.
            foreach (var version in office.GetSubKeyNames().Where(v => Version.TryParse(v, out _)))
            {
                using var outlook = office.OpenSubKey(version + @"\Outlook");
                using var root = outlook?.OpenSubKey("Profiles");
                if (root == null) continue;
                // outlook cannot be null here, because root was opened from it. A missing
                // DefaultProfile value yields null, and then no profile is marked as default.
                string? defaultProfile = outlook!.GetValue("DefaultProfile") as string;

                foreach (var name in root.GetSubKeyNames())
                {
                    using var profileKey = root.OpenSubKey(name);
                    var profile = new OutlookProfileInfo
                    {
                        ProfileName = name,
                        OfficeVersion = version,
                        IsDefault = string.Equals(name, defaultProfile, StringComparison.OrdinalIgnoreCase)
                    };
                    // A profile key that cannot be opened contributes no sections, but the profile
                    // is still added.
                    foreach (var section in profileKey?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using var sectionKey = profileKey!.OpenSubKey(section);
                        foreach (var valueName in DataFileValues)
                        {
                            // The path may be stored as UTF-16 bytes, which are decoded with their
                            // trailing NULs trimmed, or as a string. Values of any other kind are
                            // ignored.
                            string? path = sectionKey?.GetValue(valueName) switch
                            {
                                byte[] raw => Encoding.Unicode.GetString(raw).TrimEnd('\0'),
                                string text => text,
                                _ => null
                            };
                            // The same file can appear in several sections or under both value
                            // names. Duplicates are compared case-insensitively, as Windows paths
                            // are.
                            if (!string.IsNullOrWhiteSpace(path) && !profile.DataFilePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                                profile.DataFilePaths.Add(path);
                        }
                    }
                    profiles.Add(profile);
                }
            }
            return profiles;
        }

        public async Task<List<DiscoveredFileItem>> SearchFilesInDirectoryAsync(string rootDirectory, bool searchSubdirectories, IProgress<string>? progress, CancellationToken ct)
        {
            return await Task.Run(() =>
            {
                var found = new List<DiscoveredFileItem>();
                // IgnoreInaccessible skips directories that cannot be opened instead of throwing.
                // The options' default attribute filter also skips hidden and system entries.
                var options = new EnumerationOptions { RecurseSubdirectories = searchSubdirectories, IgnoreInaccessible = true };
                foreach (var path in Directory.EnumerateFiles(rootDirectory, "*", options))
                {
                    // Cancellation is checked for every file enumerated, including those that are
                    // not data files.
                    ct.ThrowIfCancellationRequested();
                    string ext = Path.GetExtension(path);
                    bool ost = ext.Equals(".ost", StringComparison.OrdinalIgnoreCase);
                    // The extension test ignores case, so "Archive.PST" is kept.
                    if (!ost && !ext.Equals(".pst", StringComparison.OrdinalIgnoreCase)) continue;

                    // LastWriteTime is in local time.
                    var info = new FileInfo(path);
                    found.Add(new DiscoveredFileItem
                    {
                        FilePath = info.FullName, FileName = info.Name, FileSizeBytes = info.Length,
                        LastModified = info.LastWriteTime, IsOst = ost
                    });
                    // Only matched files are reported, each by its full path.
                    progress?.Report(info.FullName);
                }
                return found;
            }, ct);
        }
    }
}
