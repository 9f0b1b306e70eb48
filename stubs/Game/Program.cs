// Stand-in for the Calnofen game client, which can't be had here: the launcher's Play starts it
// from Client/ with the session's arguments; it shows the arguments it was started with and exits.
Console.WriteLine("Calnofen game client stand-in, started with:");
foreach (string arg in args) Console.WriteLine($"  {arg}");
if (!Console.IsInputRedirected)
{
    Console.WriteLine("Press Enter to close.");
    Console.ReadLine();
}
