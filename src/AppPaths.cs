/*
 * Builds a folder path inside the user's Documents directory and creates that folder once, when
 * InstallPath is first initialized.
 */
using System;
using System.IO;

public static class AppPaths
{
    private static string EnsureInstallPath()
    {
        string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string installPath = Path.Combine(documentsPath, InstallFolderName);

        try
        {
            if (!Directory.Exists(installPath))
            {
                Directory.CreateDirectory(installPath);
            }
        }
        catch (Exception)
        {
        }

        return installPath;
    }

    /// <summary>
    /// Declared before InstallPath so that it is already set when EnsureInstallPath reads it.
    /// </summary>
    public static string InstallFolderName { get; } = "VirtualShowRoom";
    public static string InstallPath { get; } = EnsureInstallPath();
}
