// Stand-in for the Unity player that hosts the launcher: it sets the data folder of the resource
// root given on the command line (the current folder by default), adds GameManager to a GameObject
// and runs the frame loop.
using System.IO;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Application.dataPath = Path.GetFullPath(args.Length > 0 ? args[0] : ".") + "/Catchfish_Data";
        new GameObject("GameManager").AddComponent<GameManager>();
        Application.Run();
    }
}
