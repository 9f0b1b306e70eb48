/*
 * Pins the process working directory, takes an exclusive lock file inside the install folder, and
 * rejects a staging folder that equals or encloses the install folder. The lock lasts as long as
 * the returned stream stays open.
 */
using System.IO;

namespace Calnofen.Updating;

public static class InstallationContext
{
    public static string SetWorkingDirectory(string executableDirectory)
    {
        Directory.SetCurrentDirectory(Path.GetFullPath(executableDirectory));
        return Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// Returns the open stream that holds the lock. DeleteOnClose removes the lock file when it is
    /// disposed. Null is returned only for the two listed HResult codes, and every other IO error
    /// propagates.
    /// </summary>
    public static FileStream? TryAcquire(string installPath)
    {
        try
        {
            return new FileStream(
                Path.Combine(Path.GetFullPath(installPath), ".patcher.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                1,
                FileOptions.DeleteOnClose);
        }
        catch (IOException ex) when (ex.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070021))
        {
            return null;
        }
    }

    public static void ValidateStagingDirectory(string installPath, string stagingPath)
    {
        // Trailing separators are trimmed so that "C:\Game\" and "C:\Game" compare equal.
        string install = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string staging = Path.GetFullPath(stagingPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator is appended before the prefix test. With staging "C:\Stage", install
        // "C:\Stage\Game" throws but "C:\StageX" passes.
        if (install.Equals(staging, StringComparison.OrdinalIgnoreCase) ||
            install.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The update staging folder contains the installation.");
        }
    }
}
