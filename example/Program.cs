/*
 * Drives one scripted flight of the plugin's gyro. Through Host it loads the plugins into a fresh
 * world, spawns a player and places and boards the gyro, then holds or taps keys with time run
 * between them. After each step Report prints the gyro's position and heading, the player's queued
 * messages (cleared so each report shows only new ones) and the HUD labels drawn in the last
 * frame.
 */
using System;
using System.IO;
using UnityEngine;

namespace Example
{
    /// <summary>Loads the plugin as the game does and flies one short sortie with the player's keys.</summary>
    public static class Program
    {
        static GameObject gyro;
        static Player player;

        public static void Main()
        {
            // A new temp folder each run holds no config file, so every setting starts at its
            // default.
            Host.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "plugins"), Host.TempFolder("config"));
            Host.StartWorld();
            player = Player.Spawn(Vector3.zero);
            // x 1.5 lies on the land box, which spans x -100 to 40, just short of the water at x
            // 40 to 80.
            gyro = Host.PlaceGyro(player, new Vector3(1.5f, 0f, 0f));
            Engine.Run(0.5f);
            Report("placed");
            player.Interact(Host.Seat(gyro, 0), false, false);
            Engine.Frame();
            Report("boarded");
            Host.Hold(KeyCode.LeftShift, 2.5f);
            Engine.Run(3f);
            Report("throttle up, climbing");
            Host.Hold(KeyCode.D, 2f);
            Engine.Run(1f);
            Report("turned right");
            Host.Tap(KeyCode.V);
            Engine.Run(6f);
            Report("hover engaged, braked");
            Engine.Run(3f);
            Report("hover holding");
            Host.Hold(KeyCode.Space, 1f);
            Engine.Run(1f);
            Report("hover climb");
            // Holds C one second at a time until the gyro is at or below 0.2 m, at most 20 times.
            for (int i = 0; i < 20 && gyro.transform.position.y > 0.2f; i++) Host.Hold(KeyCode.C, 1f);
            Engine.Run(1f);
            Report("landed in hover");
            Host.Hold(KeyCode.LeftControl, 2f);
            Engine.Run(1f);
            Report("engine off");
            Host.Hold(KeyCode.E, 1.7f);
            Engine.Frame();
            Report("held E");
            var at = player.transform.position;
            System.Console.WriteLine($"-- player stands at ({at.x:F1}, {at.y:F1}, {at.z:F1}), attached: {player.IsAttached()}");
        }

        static void Report(string moment)
        {
            var p = gyro.transform.position;
            System.Console.WriteLine($"-- {moment}: position ({p.x:F1}, {p.y:F1}, {p.z:F1}), heading {gyro.transform.eulerAngles.y:F0} deg");
            foreach (var message in player.m_messages) System.Console.WriteLine("   message: " + message);
            player.m_messages.Clear();
            if (GUI.Labels.Count > 0) System.Console.WriteLine("   HUD: " + string.Join(" | ", GUI.Labels));
        }
    }
}
