/*
 * Stand-in for the game's launcher Libera.exe, which can't be had here. It says that it started and
 * in which folder, then exits.
 */
using System;
using System.IO;
using System.Reflection;

static class Launcher
{
    static void Main()
    {
        Console.WriteLine("Libera launcher (stand-in) started in " + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
    }
}
