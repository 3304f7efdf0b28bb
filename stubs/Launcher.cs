// Stand-in for the game's launcher, for tries and tests only: the repair installs it and opens it.
// stubs/start builds it with mcs under the launcher's file name.
using System;
using System.IO;

internal static class Launcher
{
    private static void Main()
    {
        Console.WriteLine("Launcher stand-in started in " + Directory.GetCurrentDirectory());
    }
}
