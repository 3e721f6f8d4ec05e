/*
 * Stand-in for the game client, built with mcs into system-ru/l2.exe and system-en/l2.exe of a game
 * folder. It appends its folder and arguments to game.log in the folder above its own, then stays
 * running for 60 s so that the launcher sees the game run.
 */
using System;
using System.IO;
using System.Threading;

static class Game
{
    static void Main(string[] args)
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(dir), "game.log"), dir + " " + string.Join(" ", args) + Environment.NewLine);
        Thread.Sleep(60000);
    }
}
