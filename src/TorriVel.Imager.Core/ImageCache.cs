/*
 * Lists cached image downloads and their .partial files in a download folder, and deletes the ones
 * the user confirmed. The directory check rejects relative paths and any folder in the chain that
 * is a reparse point. OtherFiles records each file's size and write time. Remove deletes a file
 * only when both values still match. CachedImageFile can only be built inside this assembly, so
 * outside callers must get the confirmed list from OtherFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorriVel.Imager.Core;

/// <summary>
/// Snapshot of a cache file taken when it is listed; Modified is compared again before the file is
/// removed.
/// </summary>
public sealed class CachedImageFile {
    public string Path { get; }
    public long Bytes { get; }
    internal DateTime Modified { get; }
    internal CachedImageFile(FileInfo file) { Path = file.FullName; Bytes = file.Length; Modified = file.LastWriteTimeUtc; }
}

public static class ImageCache {
    public static void ValidateDirectory(string directory) {
        if (!Path.IsPathRooted(directory)) throw new IOException("An absolute local download path is required.");
        // Walks from the folder up to its root, so a link at any ancestor is rejected, not only at
        // the folder itself; levels that do not exist are skipped.
        for (var current = new DirectoryInfo(directory); current is not null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked download folders are not supported.");
    }
    public static CachedImageFile[] OtherFiles(string directory, IEnumerable<ImageVariant> images, string? protectedPath) {
        ValidateDirectory(directory);
        if (!Directory.Exists(directory)) return [];
        // Candidate names come only from CachePath for the given images, each paired with its
        // .partial sibling, so no other file in the folder is listed; case-insensitive
        // de-duplication merges images that share a cache name.
        var paths = images.Select(image => ImageDownload.CachePath(directory, image)).SelectMany(path => new[]{path,path+".partial"}).Distinct(StringComparer.OrdinalIgnoreCase);
        var files = new List<CachedImageFile>();
        foreach (var path in paths) {
            // Skips protectedPath and its .partial sibling, whichever of the two forms the caller
            // passes.
            if (protectedPath is not null && (string.Equals(path,protectedPath,StringComparison.OrdinalIgnoreCase) || string.Equals(path,protectedPath+".partial",StringComparison.OrdinalIgnoreCase))) continue;
            var info = new FileInfo(path);
            if (info.Exists && (info.Attributes & (FileAttributes.Directory|FileAttributes.ReparsePoint)) == 0) files.Add(new CachedImageFile(info));
        }
        return files.ToArray();
    }
    public static int Remove(string directory, IEnumerable<CachedImageFile> confirmed) {
        ValidateDirectory(directory);
        var removed = 0;
        foreach (var item in confirmed) {
            // Rechecks the folder chain before each deletion, because a link could appear between
            // items.
            ValidateDirectory(directory);
            var info = new FileInfo(item.Path);
            // Each file must sit directly in the download folder; the comparison uses the full
            // path with any trailing separator trimmed.
            if (!string.Equals(info.DirectoryName,Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) throw new IOException("Cache file is outside the download directory.");
            if (!info.Exists) continue;
            // A change in size or write time since listing aborts the whole run; files deleted
            // before that point stay deleted, and the count is lost with the exception.
            if ((info.Attributes & (FileAttributes.Directory|FileAttributes.ReparsePoint)) != 0 || info.Length != item.Bytes || info.LastWriteTimeUtc != item.Modified) throw new IOException("A cache file changed after confirmation. Please review the selection again.");
            info.Delete(); removed++;
        }
        return removed;
    }
}
