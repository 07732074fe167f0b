namespace Guardian.Core.Helpers;

/// <summary>The backup and copy steps of a service self-update.</summary>
public static class UpdateHelper
{
    /// <summary>
    /// Replaces the backup folder with a copy of the program files directly in the installation
    /// folder; its subfolders (databases, logs) are not part of an update and stay out.
    /// </summary>
    public static void CreateBackupFolder(string backupFolder, string installationFolder)
    {
        if (System.IO.Directory.Exists(backupFolder))
        {
            System.IO.Directory.Delete(backupFolder, recursive: true);
        }
        System.IO.Directory.CreateDirectory(backupFolder);

        foreach (var file in System.IO.Directory.GetFiles(installationFolder))
        {
            System.IO.File.Copy(file, System.IO.Path.Combine(backupFolder, System.IO.Path.GetFileName(file)), overwrite: true);
        }
    }

    /// <summary>
    /// Copies every downloaded file over the installation, keeping its relative place, and removes
    /// it from the download folder once copied, so the next check finds only new downloads.
    /// </summary>
    public static void CopyUpdateFiles(string downloadFolder, string installationFolder)
    {
        if (!System.IO.Directory.Exists(downloadFolder)) return;

        foreach (var file in System.IO.Directory.GetFiles(downloadFolder, "*", System.IO.SearchOption.AllDirectories))
        {
            var target = System.IO.Path.Combine(installationFolder, System.IO.Path.GetRelativePath(downloadFolder, file));
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            System.IO.File.Copy(file, target, overwrite: true);
            System.IO.File.Delete(file);
        }
    }
}
