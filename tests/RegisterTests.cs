/*
 * Checks how the gyro is registered and put together. One test checks the hammer's piece table
 * after a world start: its only piece is the gyro prefab, and the test checks its recipe, crafting
 * station, storage, health, rigid body and child parts. Another removes a model from a native
 * chair prefab and checks that registration logs an error and leaves no prefab or hammer entry
 * behind. The third places a gyro and checks that the controller's serialized references all point
 * inside that gyro, and that its seats refer back to the controller.
 */
using System.Linq;
using System.Reflection;
using Example;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CoreGyro.Tests
{
    public sealed class RegisterTests : GyroTest
    {
        [Fact]
        public void TheGyroIsBuiltFromNativePartsAndListedOnTheHammer()
        {
            Load();
            Host.StartWorld();
            var table = PrefabManager.Instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
            // Single also shows that the gyro is the only piece on the hammer table in this test
            // world.
            var prefab = Assert.Single(table.m_pieces);
            Assert.Equal(GyroPlugin.PrefabName, prefab.name);
            Assert.False(prefab.activeInHierarchy);
            var piece = prefab.GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Crafting, piece.m_category);
            Assert.Equal("$piece_workbench", piece.m_craftingStation.m_name);
            // Assert.Equal compares the two sequences in order, so the recipe's order matters as
            // well as its contents.
            Assert.Equal(new[] { "RoundLog:20", "Copper:15", "BronzeNails:20", "DeerHide:10", "SurtlingCore:5" },
                piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.All(piece.m_resources, r => Assert.True(r.m_recover));
            Assert.NotNull(piece.m_icon);
            var cargo = prefab.GetComponent<Container>();
            Assert.Equal((4, 2, Container.PrivacySetting.Public), (cargo.m_width, cargo.m_height, cargo.m_privacy));
            Assert.Equal(1500f, prefab.GetComponent<WearNTear>().m_health);
            var body = prefab.GetComponent<Rigidbody>();
            Assert.Equal((600f, RigidbodyConstraints.None, false), (body.mass, body.constraints, body.isKinematic));
            // No Vagon and no joints, so the prefab's rigid body is not attached to anything.
            Assert.Null(prefab.GetComponent<Vagon>());
            Assert.Empty(prefab.GetComponents<Joint>());
            Assert.Equal(2, prefab.GetComponentsInChildren<GyroSeat>(true).Length);
            Assert.Single(prefab.GetComponentsInChildren<GyroCargo>(true));
            Assert.Equal(3, prefab.GetComponentsInChildren<SphereCollider>(true).Length);
            Assert.Single(prefab.GetComponentsInChildren<Light>(true));
            Assert.Single(prefab.GetComponentsInChildren<AudioSource>(true));
            Assert.Contains("Core Gyro ready: Cytatec_CoreGyro", Log.ToString());
        }

        [Fact]
        public void AMissingNativePartAbortsBeforeAnyPrefabExists()
        {
            // Destroys the chair's New/high child as soon as native prefabs are available, before
            // the plugin's registration can look it up.
            System.Action removeChairModel = () => Object.DestroyImmediate(PrefabManager.Instance.GetPrefab("piece_chair02").transform.Find("New/high").gameObject);
            PrefabManager.OnVanillaPrefabsAvailable += removeChairModel;
            // The handler is removed in finally so this static event does not damage later tests,
            // even if loading throws.
            try { Load(); Host.StartWorld(); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= removeChairModel; }
            Assert.Contains("[Error  :Core Gyro] Core Gyro registration failed: System.InvalidOperationException: Native visual path missing: piece_chair02/New/high", Log.ToString());
            // Both checks show that the failure left nothing half-registered: no prefab and no
            // hammer entry.
            Assert.Null(PrefabManager.Instance.GetPrefab(GyroPlugin.PrefabName));
            Assert.Empty(PrefabManager.Instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>().m_pieces);
        }

        [Fact]
        public void APlacedGyroIsDrivenThroughItsOwnParts()
        {
            Start();
            // Collects the controller's non-public instance fields marked SerializeField. Array
            // fields add one entry per element, and other fields are cast to a single Component,
            // so the count of 10 is in components, not fields.
            var parts = typeof(GyroController).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.IsDefined(typeof(SerializeField)))
                .SelectMany(f => f.GetValue(Controller) is System.Array many ? many.Cast<Component>() : new[] { (Component)f.GetValue(Controller) })
                .ToArray();
            Assert.Equal(10, parts.Length);
            Assert.All(parts, part => Assert.True(part.transform.IsChildOf(gyro.transform)));
            // Without the true flag, GetComponentsInChildren returns only active seats, and each
            // one must point at this gyro's controller.
            Assert.All(gyro.GetComponentsInChildren<GyroSeat>(), seat => Assert.Equal(Controller, seat.Vehicle));
        }
    }
}
