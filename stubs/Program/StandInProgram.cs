// Stand-in for the outside programs that the launcher starts, NexusGuard.exe and the game's .exe:
// it records that it ran, a line with its own name and arguments appended to ran.log beside it, and exits.
using System;
using System.IO;

public static class StandInProgram
{
    public static void Main(string[] args)
    {
        string exe = typeof(StandInProgram).Assembly.Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "ran.log"),
            Path.GetFileName(exe) + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
