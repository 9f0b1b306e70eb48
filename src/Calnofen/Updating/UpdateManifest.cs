/*
 * Reads, validates and writes a text list that maps relative file paths to 64-digit hex checksums,
 * and resolves those paths inside a destination folder. Parse checks each entry, and
 * NormalizeRelativePath rejects rooted, empty, dot and device-name segments. GetFilePath repeats
 * the containment check after full resolution, and RequirePatcherFiles checks that a parsed list
 * holds the patcher files and no game files. Write emits the same "path: checksum" form that Parse
 * reads back.
 */
using System.IO;
using System.Security.Cryptography;

namespace Calnofen.Updating;

public static class UpdateManifest
{
    public const string PatcherFileName = "patcher_manifest.txt";

    public static readonly string[] RequiredPatcherFiles =
    [
        "ZaldaTo.exe",
        "UpdateLauncher.exe",
        "ZaldaTo.dll.config"
    ];

    public static Dictionary<string, string> Parse(string contents)
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' leaves a '\r' on CRLF lines. Trim removes it, and whitespace-only
        // lines are skipped.
        foreach (string line in contents.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // An extra colon, as in "a:b:c", yields three parts and fails, so paths can never
            // contain ':'.
            string[] parts = line.Split(':');
            if (parts.Length != 2) throw new InvalidDataException("Invalid update file list entry.");
            string path = NormalizeRelativePath(parts[0].Trim());
            string checksum = parts[1].Trim();
            // 64 hex digits is the length of a SHA-256 hash. TryAdd fails for "A.exe" after
            // "a.exe" because the dictionary ignores case.
            if (checksum.Length != 64 ||
                !checksum.All(Uri.IsHexDigit) ||
                !files.TryAdd(path, checksum))
            {
                throw new InvalidDataException("Invalid checksum or duplicate update file.");
            }
        }
        // A file with no entries is rejected rather than treated as an empty update.
        if (files.Count == 0) throw new InvalidDataException("Empty update file list.");
        return files;
    }

    /// <summary>
    /// The parsed list at the path, or null when no list was written there yet.
    /// </summary>
    public static Dictionary<string, string>? Read(string path)
    {
        return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
    }

    public static string NormalizeRelativePath(string path)
    {
        // Both separator styles become '/', so keys such as "Client\x" and "Client/x" are stored
        // identically.
        string normalized = path.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized))
            throw new InvalidDataException("Update paths must be relative.");
        foreach (string segment in normalized.Split('/'))
        {
            // This is the text before the first dot, uppercased, so "con.txt" and "Com1.log" are
            // caught as reserved names.
            string baseName = segment.Split('.')[0].ToUpperInvariant();
            // Empty segments reject "a//b" and leading or trailing slashes. Trailing dots or
            // spaces and control characters also fail.
            bool invalid = segment.Length == 0 || segment == "." || segment == ".." ||
                           segment.EndsWith('.') || segment.EndsWith(' ') ||
                           segment.Any(c => c < ' ' || "<>:\"|?*".Contains(c)) ||
                           baseName is "CON" or "PRN" or "AUX" or "NUL" ||
                           (baseName.Length == 4 && (baseName.StartsWith("COM") || baseName.StartsWith("LPT")) &&
                            baseName[3] is >= '1' and <= '9');
            if (invalid) throw new InvalidDataException("Invalid update file path.");
        }
        return normalized;
    }

    public static string GetFilePath(string directory, string relativePath)
    {
        // The root ends with exactly one separator, so "C:\Game" does not count "C:\GameData\x" as
        // inside it.
        string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                      + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(root, NormalizeRelativePath(relativePath)));
        // The check runs on the fully resolved path, after the combine.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Update path is outside its destination.");
        return path;
    }

    public static void RequirePatcherFiles(IReadOnlyDictionary<string, string> manifest)
    {
        // Fails when any required name is missing. It also fails when the list names itself,
        // "client_manifest.txt", or anything under "Client/", ignoring case.
        if (RequiredPatcherFiles.Any(name => !manifest.ContainsKey(name)) ||
            manifest.Keys.Any(name => name.Equals(PatcherFileName, StringComparison.OrdinalIgnoreCase) ||
                                      name.Equals("client_manifest.txt", StringComparison.OrdinalIgnoreCase) ||
                                      name.StartsWith("Client/", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The launcher update file list is incomplete or contains game files.");
        }
    }

    public static void Write(string path, IReadOnlyDictionary<string, string> manifest)
    {
        // Entries are sorted by path ignoring case. Parse trims the space after the colon, so the
        // output reads back unchanged.
        File.WriteAllLines(path, manifest.OrderBy(static entry => entry.Key, StringComparer.OrdinalIgnoreCase)
            .Select(static entry => $"{entry.Key}: {entry.Value}"));
    }
}
