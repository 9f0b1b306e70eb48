// Stand-in for UpdateLauncher.exe, the launcher updater that comes with the patcher release and
// can't be had here. The launcher starts it with --tempDir, --installDir and --parentPid after
// staging an update; it waits for the launcher to exit, copies the staged files named in the
// staged patcher_manifest.txt (and that list) into the install folder, and starts ZaldaTo.exe again.
using System.Diagnostics;
using Calnofen.Updating;

var options = args.Select(arg => arg.Split('=', 2)).Where(pair => pair.Length == 2)
    .ToDictionary(pair => pair[0], pair => pair[1].Trim('"'));
string tempDir = options["--tempDir"];
string installDir = options["--installDir"];

try
{
    using var launcher = Process.GetProcessById(int.Parse(options["--parentPid"]));
    launcher.WaitForExit();
}
catch (ArgumentException)
{
    // The launcher has already exited.
}

string listPath = Path.Combine(tempDir, UpdateManifest.PatcherFileName);
foreach (string file in UpdateManifest.Parse(File.ReadAllText(listPath)).Keys)
{
    // The launcher installed this updater from the same staged files before starting it, and a
    // running program can't overwrite itself on Windows.
    if (file.Equals("UpdateLauncher.exe", StringComparison.OrdinalIgnoreCase)) continue;
    string target = UpdateManifest.GetFilePath(installDir, file);
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    File.Copy(UpdateManifest.GetFilePath(tempDir, file), target, true);
}
File.Copy(listPath, Path.Combine(installDir, UpdateManifest.PatcherFileName), true);

Process.Start(new ProcessStartInfo(Path.Combine(installDir, "ZaldaTo.exe")) { WorkingDirectory = installDir, UseShellExecute = true });
