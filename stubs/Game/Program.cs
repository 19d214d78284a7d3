// Stand-in for the game client (a host program, not rebuilt): shows that the launcher started it.
using System;
using System.Threading;

internal static class Program
{
    private static void Main(string[] args)
    {
        Console.WriteLine("Game stand-in started in " + Environment.CurrentDirectory + " with arguments: " + string.Join(" ", args));
        Thread.Sleep(30000);
    }
}
