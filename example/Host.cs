using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    /// <summary>The host's part: what the game and its loader do around the plugin, and the player's hands.</summary>
    public static class Host
    {
        public const string GyroName = "Cytatec_CoreGyro";

        /// <summary>Starts the game afresh and lets the chainloader load the plugins folder.</summary>
        public static void LoadPlugins(string pluginsPath, string configPath)
        {
            Engine.Reset();
            Paths.ConfigPath = configPath;
            Chainloader.Start(pluginsPath);
        }

        /// <summary>Starts the game's prefab scene, lays land beside a pool of water 3 m deep (x 40 to 80), and adds the camera.</summary>
        public static void StartWorld()
        {
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            Box("land", new Vector3(-30f, -0.5f, 0f), new Vector3(140f, 1f, 200f));
            Box("pool floor", new Vector3(60f, -3.5f, 0f), new Vector3(40f, 1f, 200f));
            Box("far land", new Vector3(130f, -0.5f, 0f), new Vector3(100f, 1f, 200f));
            var water = Box("water", new Vector3(60f, -1.5f, 0f), new Vector3(40f, 3f, 200f));
            water.layer = LayerMask.NameToLayer("WaterVolume");
            water.GetComponent<BoxCollider>().isTrigger = true;
            water.AddComponent<WaterVolume>();
            new GameObject("Main Camera").AddComponent<GameCamera>();
        }

        public static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>Builds the gyro from the Hammer's piece table, as the player does.</summary>
        public static GameObject PlaceGyro(Player player, Vector3 position)
        {
            var table = PrefabManager.Instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
            return player.PlacePiece(table.m_pieces.Find(p => p.name == GyroName), position, Quaternion.identity);
        }

        /// <summary>The pilot chair and the passenger mast grip of a placed gyro.</summary>
        public static GameObject Seat(GameObject gyro, int index) =>
            gyro.transform.Find(index == 0 ? "GyroModel/Pilot chair" : "GyroModel/Mast collider").gameObject;

        public static void Hold(KeyCode key, float seconds)
        {
            Input.Press(key);
            Engine.Run(seconds);
            Input.Release(key);
        }

        public static void Tap(KeyCode key)
        {
            Input.Press(key);
            Engine.Frame();
            Input.Release(key);
        }

        public static string TempFolder(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "coregyro-" + name + "-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
