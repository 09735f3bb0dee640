/*
 * Resets Player, builds the scene, lists the console commands, then hands standard input to
 * Player.Run.
 */
using System;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Player.Reset();
        Scene.Build();
        Console.WriteLine("Console ready: set OBJECT text | toggle OBJECT on|off | select OBJECT n | click Component.Method | key k | show OBJECT | quit");
        Player.Run(Console.In);
    }
}
