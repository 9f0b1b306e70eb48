/*
 * Installs the staged UpdateLauncher.exe into the install folder only after its SHA-256 matches
 * the staged patcher list. It validates the folder pair, parses and checks that list, and then
 * hashes the staged file. An existing installed copy with the same hash is kept. Otherwise the
 * file is copied to a uniquely named temporary file and moved over the destination, and the
 * destination path is returned.
 */
using System.IO;
using System.Security.Cryptography;

namespace Calnofen.Updating;

public static class UpdaterBootstrap
{
    public static string Prepare(string installPath, string stagingPath)
    {
        InstallationContext.ValidateStagingDirectory(installPath, stagingPath);
        var manifest = UpdateManifest.Parse(File.ReadAllText(Path.Combine(stagingPath, UpdateManifest.PatcherFileName)));
        UpdateManifest.RequirePatcherFiles(manifest);
        string source = UpdateManifest.GetFilePath(stagingPath, "UpdateLauncher.exe");
        using (var stream = File.OpenRead(source))
        {
            // ToHexString yields uppercase digits, so the case-insensitive comparison also accepts
            // lowercase list checksums.
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(manifest["UpdateLauncher.exe"], StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The staged launcher updater failed verification.");
        }

        string destination = Path.Combine(installPath, "UpdateLauncher.exe");
        // An identical installed copy returns early without writing anything.
        if (File.Exists(destination))
        {
            using var stream = File.OpenRead(destination);
            if (Convert.ToHexString(SHA256.HashData(stream)).Equals(manifest["UpdateLauncher.exe"], StringComparison.OrdinalIgnoreCase))
                return destination;
        }

        // Copying to a temporary name and then moving with overwrite means the copy never writes
        // into the destination directly. The GUID suffix avoids clashing with leftovers.
        string temporary = destination + ".update-" + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(source, temporary);
            File.Move(temporary, destination, true);
        }
        finally
        {
            // This removes the temporary file if the copy or the move failed. After a successful
            // move the file no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return destination;
    }
}
