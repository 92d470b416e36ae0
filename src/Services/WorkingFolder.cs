using PSTCompress.loggers;

namespace PSTCompress.Services;

/// <summary>
/// Creates, validates, and removes repair working folders.  A
/// dedicated service prevents an incorrectly typed folder path from
/// being deleted by a future caller.
/// </summary>
internal static class WorkingFolder
{
    private static readonly string RootFolder = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData),
        "RSV",
        "VideoRepair",
        "Work");

    /// <summary>
    /// Create a unique repair session folder.
    /// </summary>
    public static string Create()
    {
        Directory.CreateDirectory(RootFolder);

        // The "N" format gives 32 hex digits with no hyphens, so each session name is unique and
        // filename-safe.
        string sessionFolder = Path.Combine(
            RootFolder,
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(sessionFolder);

        CLogger.GetObject().WriteLog(
            "Created repair working folder: " +
            sessionFolder);

        return sessionFolder;
    }

    /// <summary>
    /// Return true when the supplied path is a child of the managed
    /// repair working-folder root.
    /// </summary>
    public static bool IsManagedFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return false;

        try
        {
            // GetFullPath resolves ".." segments and relative paths first, so a path that merely
            // starts with the root text cannot walk back out of it.
            string root = Path.GetFullPath(RootFolder)
                .TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            string candidate = Path.GetFullPath(folderPath)
                .TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            // The trailing separator added to both sides stops a sibling such as "Work2" from
            // matching "Work"; the length check keeps the root itself, with every session in it,
            // out of Delete's reach.
            return candidate.Length > root.Length &&
                candidate.StartsWith(
                root,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any path the runtime rejects (invalid characters, too long) counts as unmanaged, so
            // Delete does nothing instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// Delete one session folder only after verifying that it is under
    /// the managed working-folder root.
    /// </summary>
    public static void Delete(string folderPath)
    {
        if (!IsManagedFolder(folderPath))
            return;

        try
        {
            if (Directory.Exists(folderPath))
            {
                Directory.Delete(
                    folderPath,
                    recursive: true);

                CLogger.GetObject().WriteLog(
                    "Deleted repair working folder: " + folderPath);
            }
        }
        catch (Exception ex)
        {
            CLogger.GetObject().WriteLog(
                $"Unable to delete repair working folder " +
                $"'{folderPath}': {ex.Message}");
        }
    }

    /// <summary>
    /// Remove abandoned session folders left behind by cancellation
    /// or an unexpected shutdown.
    /// </summary>
    public static void CleanupOldFolders(
        int maximumAgeHours = 24)
    {
        try
        {
            // Creating the root first keeps GetDirectories from throwing on a first run.
            Directory.CreateDirectory(RootFolder);

            DateTime threshold =
                DateTime.UtcNow.AddHours(-maximumAgeHours);

            foreach (string folder in
                Directory.GetDirectories(RootFolder))
            {
                // Each folder has its own catch so that one locked folder is logged and skipped
                // while the rest are still examined.
                try
                {
                    DateTime lastWrite =
                        Directory.GetLastWriteTimeUtc(folder);

                    // With the default 24 hours, a folder last written at 09:00 UTC is removed by
                    // a run after 09:00 UTC the next day; a folder still in use keeps its write
                    // time fresh only if its direct entries change.
                    if (lastWrite < threshold)
                    {
                        Directory.Delete(
                            folder,
                            recursive: true);

                        CLogger.GetObject().WriteLog(
                            "Deleted abandoned repair folder: " +
                            folder);
                    }
                }
                catch (Exception folderException)
                {
                    CLogger.GetObject().WriteLog(
                        $"Unable to clean repair folder " +
                        $"'{folder}': " +
                        folderException.Message);
                }
            }
        }
        catch (Exception ex)
        {
            CLogger.GetObject().WriteLog(
                "Working-folder cleanup failed: " +
                ex.Message);
        }
    }
}
