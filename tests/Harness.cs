/*
 * Gives every test a fresh game with the built plugin loaded through the chainloader, and captures
 * console output in Log so tests can check log lines. The plugin assembly is copied once into a
 * plugins folder that all tests share, while each test gets its own config folder. Tests call Load
 * alone, or Start to also begin a world with a player and a gyro. Dispose resets the engine and
 * restores the console, and parallel runs are disabled because the console redirect affects the
 * whole process.
 */
using System;
using System.IO;
using CoreGyro;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoreGyro.Tests
{
    /// <summary>Each test starts the game afresh and loads the built plugin through the chainloader.</summary>
    public abstract class GyroTest : IDisposable
    {
        /// <summary>
        /// Static, so the assembly is copied only once for all tests, not once per test.
        /// </summary>
        static readonly string Plugins = PluginsFolder();
        /// <summary>
        /// Taken before the constructor redirects output, so Dispose can put the real console back.
        /// </summary>
        readonly TextWriter console = System.Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly string ConfigPath = Host.TempFolder("config");
        protected Player player;
        protected GameObject gyro;

        protected GyroTest() => System.Console.SetOut(Log);

        static string PluginsFolder()
        {
            var folder = Host.TempFolder("plugins");
            File.Copy(typeof(GyroPlugin).Assembly.Location, Path.Combine(folder, "CoreGyro.dll"));
            return folder;
        }

        protected void Load() => Host.LoadPlugins(Plugins, ConfigPath);

        /// <summary>Loads the plugin, starts the world and places a gyro beside the local player.</summary>
        protected void Start(Vector3 at = default)
        {
            Load();
            Host.StartWorld();
            player = Player.Spawn(at);
            // The gyro is placed 1.5 units along x from wherever the player spawned.
            gyro = Host.PlaceGyro(player, at + new Vector3(1.5f, 0f, 0f));
            Engine.Run(0.2f);
        }

        protected GyroController Controller => gyro.GetComponent<GyroController>();

        protected void Board(Player who, int seat)
        {
            who.Interact(Host.Seat(gyro, seat), false, false);
            Engine.Frame();
        }

        public void Dispose()
        {
            // Resets the engine before restoring the console, so anything logged during the reset
            // still lands in Log.
            Engine.Reset();
            System.Console.SetOut(console);
        }
    }
}
