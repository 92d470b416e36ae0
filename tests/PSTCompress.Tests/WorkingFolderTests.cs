/*
 * Checks where WorkingFolder draws the line between session folders and other paths, and that
 * age-based cleanup removes only stale session folders.
 */
using Xunit;
using PSTCompress.Services;

namespace PSTCompress.Tests;

public class WorkingFolderTests
{
    [Fact]
    public void IsManagedFolder_TakesSessionFolder_RefusesRootAndItsSibling()
    {
        string session = WorkingFolder.Create();
        try
        {
            string root = Path.GetDirectoryName(session)!;

            Assert.True(WorkingFolder.IsManagedFolder(session));
            Assert.False(WorkingFolder.IsManagedFolder(root));
            // The root plus 2 shares the root's path as a prefix, so acceptance cannot rest on a
            // plain string prefix match.
            Assert.False(WorkingFolder.IsManagedFolder(root + "2"));
            Assert.False(WorkingFolder.IsManagedFolder(Path.Combine(root + "2", Path.GetFileName(session))));
        }
        finally
        {
            WorkingFolder.Delete(session);
        }
    }

    [Fact]
    public void CleanupOldFolders_RemovesOnlyOldFolders()
    {
        string old = WorkingFolder.Create();
        string recent = WorkingFolder.Create();
        // Backdating one folder 25 hours leaves age as the only difference between the two.
        Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-25));

        WorkingFolder.CleanupOldFolders();

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(recent));
        WorkingFolder.Delete(recent);
    }
}
