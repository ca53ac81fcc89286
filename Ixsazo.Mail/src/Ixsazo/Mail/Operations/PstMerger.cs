using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Operations;

/// <summary>
/// Provides functionality to merge multiple PST files into a single PST file.
/// </summary>
public static class PstMerger
{
    /// <summary>
    /// Merges the specified source PST files into the target PST file.
    /// </summary>
    /// <param name="targetPst">The target PST file to merge into.</param>
    /// <param name="sourcePstPaths">The paths to the source PST files.</param>
    public static void MergeWith(OutlookDataFile targetPst, params string[] sourcePstPaths)
    {
        // Casting to IEnumerable<string> picks the enumerable overload instead of calling this
        // params overload again.
        MergeWith(targetPst, (IEnumerable<string>)sourcePstPaths);
    }
    
    /// <summary>
    /// Merges the specified source PST file paths into the target PST file.
    /// </summary>
    /// <param name="targetPst">The target PST file to merge into.</param>
    /// <param name="sourcePstPaths">The collection of source PST file paths.</param>
    public static void MergeWith(OutlookDataFile targetPst, IEnumerable<string> sourcePstPaths)
    {
        if (targetPst == null) throw new ArgumentNullException(nameof(targetPst));
        // A null list is treated as nothing to merge, and the target is not saved.
        if (sourcePstPaths == null) return;

        foreach (var path in sourcePstPaths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            // An earlier path may already have been merged into the unsaved target before this
            // throws.
            if (!File.Exists(path)) throw new FileNotFoundException("Source PST file not found.", path);
            // Each source is disposed at the end of its own iteration, after its content has been
            // cloned into the target.
            // Sources are opened read-only, so disposing them never rewrites them.
            using var sourcePst = OutlookDataFile.FromFile(path, false);
            MergeStorage(sourcePst, targetPst);
        }
        // Saves once after all sources are merged, not once per source.
        targetPst.Save();
    }

    /// <summary>
    /// Merges the specified source PST streams into the target PST file.
    /// </summary>
    /// <param name="targetPst">The target PST file to merge into.</param>
    /// <param name="sourceStreams">The list of source PST streams.</param>
    public static void MergeWith(OutlookDataFile targetPst, params Stream[] sourceStreams)
    {
        MergeWith(targetPst, (IEnumerable<Stream>)sourceStreams);
    }
    
    /// <summary>
    /// Merges the specified source PST streams into the target PST file.
    /// </summary>
    /// <param name="targetPst">The target PST file to merge into.</param>
    /// <param name="sourceStreams">The collection of source PST streams.</param>
    public static void MergeWith(OutlookDataFile targetPst, IEnumerable<Stream> sourceStreams)
    {
        if (targetPst == null) throw new ArgumentNullException(nameof(targetPst));
        if (sourceStreams == null) return;

        foreach (var stream in sourceStreams)
        {
            // Null or unreadable streams are skipped silently, unlike missing paths, which throw.
            if (stream == null || !stream.CanRead) continue;
            // The stream is disposed through sourcePst at the end of each iteration.
            using var sourcePst = OutlookDataFile.FromStream(stream, false);
            MergeStorage(sourcePst, targetPst);
        }
        targetPst.Save();
    }
    
    /// <summary>
    /// Merges two PST storages, copying the content of source PST to target PST.
    /// </summary>
    public static void MergeStorage(OutlookDataFile sourcePst, OutlookDataFile targetPst)
    {
        if (sourcePst == null || targetPst == null) return;

        var sourceRoot = sourcePst.RootFolder;
        var targetRoot = targetPst.RootFolder;
        
        // Handle virtual container case for robustness (same as splitter)
        var subFolders = sourceRoot.GetSubFolders().ToList();
        var messages = sourceRoot.GetMessages().ToList();
        
        // Uses the same container-root rule as the splitter, so parts it produced merge back into
        // top-level folders instead of nesting under a container.
        bool isVirtualRoot = (string.Equals(sourceRoot.DisplayName, "Split Backup", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(sourceRoot.DisplayName, "Top of Outlook data file", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(sourceRoot.DisplayName, "Root - Mailbox", StringComparison.OrdinalIgnoreCase)) 
                             && messages.Count == 0 && subFolders.Count > 0;

        if (isVirtualRoot)
        {
            foreach (var folder in subFolders)
            {
                // Folders are matched by display name, so same-named folders from different
                // sources are combined into one.
                var targetFolder = targetRoot.GetSubFolder(folder.DisplayName, true) ?? targetRoot.AddSubFolder(folder.DisplayName, folder.ContainerClass);
                MergeFolder(folder, targetFolder);
            }
        }
        else
        {
             // With a real root, the source root's own messages go straight into the target root.
             MergeFolder(sourceRoot, targetRoot);
        }
    }

    /// <summary>
    /// Recursively merges a source folder into a target folder, copying messages and subfolders.
    /// </summary>
    /// <param name="sourceFolder">The source folder to copy from.</param>
    /// <param name="targetFolder">The target folder to copy to.</param>
    public static void MergeFolder(DataFolder sourceFolder, DataFolder targetFolder)
    {
        if (sourceFolder == null || targetFolder == null) return;

        // Copy Messages
        foreach (var message in sourceFolder.GetMessages())
        {
            // We can't just add the same object instance because it might be attached to the 
            // source PST context. Safer to clone.
            var clone = DataFileSplitter.CloneMessage(message);
            // Messages are never checked for duplicates, so merging the same source twice copies
            // every message twice.
            targetFolder.AddMessage(clone);
        }

        // Process subfolders
        foreach (var subFolder in sourceFolder.GetSubFolders())
        {
            var targetSub = targetFolder.GetSubFolder(subFolder.DisplayName, true);
            if (targetSub == null)
            {
                // The container class is only applied when the folder is new; an existing folder
                // keeps its own.
                targetSub = targetFolder.AddSubFolder(subFolder.DisplayName, subFolder.ContainerClass);
            }
            MergeFolder(subFolder, targetSub);
        }
    }
}
