// Stand-in for the launcher's installer: the launcher downloads it and starts it, then quits. It only
// says that it ran; no launcher is installed here.
using System;
using System.Reflection;

public static class Installer
{
    public static void Main()
    {
        Console.WriteLine("Installer stand-in started: " + Assembly.GetExecutingAssembly().Location);
    }
}
