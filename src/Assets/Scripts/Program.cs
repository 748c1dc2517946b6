using System;
using UnityStandIn;

// The start: loads the main scene and plays it, reading the typed input lines.
public static class Program
{
    public static void Main()
    {
        Player.LoadScene(MainScene.Build);
        Player.Run(Console.In);
    }
}
