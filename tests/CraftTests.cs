/*
 * Exercises the craft end to end inside the simulated game host: the orbit camera while seated,
 * the hull's cargo and its effect on body mass, floating and parking, which hits wear the hull and
 * when it may be removed, and teardown when the plugin object is destroyed. Each test calls Start
 * for a fresh craft and player, advances time with Engine.Frame or Engine.Run, drives input
 * through ZInput, Input and Host, and then reads state back from the game objects and Controller.
 * Asserts sit right after the frames that should apply a change, so the order of steps matters.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CoreGyro.Tests
{
    public sealed class CraftTests : GyroTest
    {
        Vector3 Camera => GameCamera.instance.transform.position;
        /// <summary>
        /// Point the orbit distance is measured from: 1.6 above the craft's origin and 0.4 behind
        /// it along its forward axis.
        /// </summary>
        Vector3 Focus => gyro.transform.position + Vector3.up * 1.6f - gyro.transform.forward * 0.4f;

        [Fact]
        public void WhileSeatedTheCameraOrbitsTheCraftAndLeavingRestoresTheGameCamera()
        {
            Start();
            float gameDistance = GameCamera.instance.m_distance;
            Board(player, 0);
            Engine.Frame();
            // The asserted distances follow sqrt(zoom² + 1). The starting zoom of 8 gives √65.
            // Scroll -2 takes FlightRules.OrbitZoom to its ceiling of 20 (√401), and scroll +2
            // from 20 takes it to its floor of 5 (√26).
            Assert.Equal(System.Math.Sqrt(65), Vector3.Distance(Camera, Focus), 2);
            // The dot product below -7 puts the camera well behind the craft, and the camera must
            // also sit above the focus.
            Assert.True(Vector3.Dot(Camera - gyro.transform.position, gyro.transform.forward) < -7f && Camera.y > Focus.y);
            ZInput.Scroll(-2f);
            Engine.Frame();
            Assert.Equal(System.Math.Sqrt(401), Vector3.Distance(Camera, Focus), 2);
            // While the menu is shown, the +1 scroll must be ignored, so the distance stays at
            // √401.
            Menu.m_visible = true;
            ZInput.Scroll(1f);
            Engine.Frame();
            Menu.m_visible = false;
            Assert.Equal(System.Math.Sqrt(401), Vector3.Distance(Camera, Focus), 2);
            ZInput.Scroll(2f);
            Engine.Frame();
            Assert.Equal(System.Math.Sqrt(26), Vector3.Distance(Camera, Focus), 2);
            // A 10 by 10 wall on layer 0, placed 3 behind the craft, must pull the camera in to
            // about 2 from the focus instead of leaving it behind the wall.
            Host.Box("wall", gyro.transform.position - gyro.transform.forward * 3f, new Vector3(10f, 10f, 0.5f)).layer = 0;
            Engine.Frame();
            Assert.InRange(Vector3.Distance(Camera, Focus), 1.9f, 2.1f);
            // Holding E for 1.6 s leaves the seat. The game camera's own distance and its
            // placement behind the player's eye must come back exactly as they were.
            Host.Hold(KeyCode.E, 1.6f);
            Engine.Frame();
            Assert.Equal(gameDistance, GameCamera.instance.m_distance);
            Assert.Equal(player.m_eye.position - player.m_eye.forward * gameDistance, Camera);
        }

        [Fact]
        public void TheCameraStaysAboveWaterBelowTheCraft()
        {
            // Position x 60 is open water here: the parking test shows the craft floating at the
            // same spot.
            Start(new Vector3(60f, 0f, 0f));
            Engine.Run(3f);
            Board(player, 0);
            // Pitching the eye down by 60° swings the orbit toward the water. The camera is held
            // at y 0.3, and water clipping stays on.
            player.m_eye.localRotation = Quaternion.Euler(-60f, 0f, 0f);
            Engine.Frame();
            Assert.Equal(0.3f, Camera.y, 3);
            Assert.True(GameCamera.instance.m_waterClipping);
        }

        [Fact]
        public void TheHatchOpensTheHullsCargoWhichAddsHalfItsWeightToTheBody()
        {
            Start();
            var hatch = gyro.transform.Find("GyroModel/Cargo chest body").gameObject;
            // The hatch is a child of the model and carries GyroCargo. Interacting with it must
            // open the Container on the craft root, not one of its own.
            Assert.Equal("Core Gyro Cargo", hatch.GetComponent<GyroCargo>().GetHoverName());
            player.Interact(hatch, false, false);
            var cargo = InventoryGui.m_currentContainer;
            Assert.Equal(gyro.GetComponent<Container>(), cargo);
            // Builds a bare ItemDrop with a distinct name for each kind, so every item takes its
            // own slot instead of stacking.
            ItemDrop Item(int kind, float weight)
            {
                var item = new GameObject("item" + kind).AddComponent<ItemDrop>();
                item.m_itemData.m_shared.m_name = "$item" + kind;
                item.m_itemData.m_shared.m_weight = weight;
                return item;
            }
            // Four items weighing 400 in total give a body mass of 800 once 1.1 s has passed for
            // the craft to apply the new weight.
            for (int kind = 0; kind < 4; kind++) Assert.True(cargo.GetInventory().AddItem(Item(kind, 100f), 1));
            Engine.Run(1.1f);
            Assert.Equal(800f, gyro.GetComponent<Rigidbody>().mass);
            // Four more items at 300 each fill eight slots, so a ninth is refused. At 1600 total
            // weight the mass reads 1200.
            for (int kind = 4; kind < 8; kind++) Assert.True(cargo.GetInventory().AddItem(Item(kind, 300f), 1));
            Assert.False(cargo.GetInventory().AddItem(Item(8, 1f), 1));
            Engine.Run(1.1f);
            Assert.Equal(1200f, gyro.GetComponent<Rigidbody>().mass);
        }

        [Fact]
        public void OnWaterTheCraftFloatsAndOnLandItParksUntilTheGroundGoes()
        {
            Start(new Vector3(60f, 0f, 0f));
            gyro.transform.position += Vector3.up;
            Engine.Run(8f);
            // Starting 1 m above the water, the craft settles within a band around the surface and
            // does not count as parked.
            Assert.InRange(gyro.transform.position.y, -0.7f, 0.3f);
            Assert.False(Controller.Parked);

            Start();
            var ground = new Collider[1];
            // Captures the collider just under the start point so it can be destroyed later in the
            // test.
            Physics.OverlapSphereNonAlloc(new Vector3(0f, -0.5f, 0f), 0.1f, ground, ~0, QueryTriggerInteraction.Ignore);
            // Parking takes effect between 0.6 s and 1.1 s on the ground, and it freezes every
            // rigidbody axis.
            Engine.Run(0.6f);
            Assert.False(Controller.Parked);
            Engine.Run(0.5f);
            Assert.True(Controller.Parked);
            Assert.Equal(RigidbodyConstraints.FreezeAll, gyro.GetComponent<Rigidbody>().constraints);
            // Taking the ground away must lift the freeze and let the craft fall below -1 within a
            // second.
            Object.Destroy(ground[0].gameObject);
            Engine.Run(1f);
            Assert.False(Controller.Parked);
            Assert.True(gyro.transform.position.y < -1f);
        }

        [Fact]
        public void OnlyCombatHitsDamageTheHullAndItIsRemovedOnlyWhenEmpty()
        {
            Start();
            var wear = gyro.GetComponent<WearNTear>();
            // Each hit deals 150. Fall, Water, Structural, and Undefined with no attacker all
            // leave the hull at 100%.
            void Hit(HitData.HitType type, long attacker = 0L) => wear.Damage(new HitData { m_hitType = type, m_damage = 150f, m_attacker = attacker });
            Hit(HitData.HitType.Fall); Hit(HitData.HitType.Water); Hit(HitData.HitType.Structural); Hit(HitData.HitType.Undefined);
            Assert.Equal(100f, Controller.HullPercent);
            // One PlayerHit costs 10%, so the hull holds 1500 points. Four more hits, including an
            // Undefined one with attacker 7, bring it to 50%.
            Hit(HitData.HitType.PlayerHit);
            Assert.Equal(90f, Controller.HullPercent, 3);
            Hit(HitData.HitType.EnemyHit); Hit(HitData.HitType.Turret); Hit(HitData.HitType.Catapult); Hit(HitData.HitType.Undefined, 7L);
            Assert.Equal(50f, Controller.HullPercent, 3);

            // Removal is refused while the player sits in the craft and allowed after holding E to
            // leave. The refund must arrive in the inventory in this order and in these counts.
            Board(player, 0);
            Assert.False(player.RemovePiece(gyro.GetComponent<Piece>()));
            Host.Hold(KeyCode.E, 1.6f);
            Assert.True(player.RemovePiece(gyro.GetComponent<Piece>()));
            Assert.False(gyro);
            Assert.Equal(new[] { "$item_roundlog:20", "$item_copper:15", "$item_bronzenails:20", "$item_deerhide:10", "$item_surtlingcore:5" },
                player.GetInventory().m_inventory.Select(i => i.m_shared.m_name + ":" + i.m_stack));

            Start();
            // Ten EnemyHits of 150 use up all 1500 points, and the craft is destroyed.
            for (int i = 0; i < 10; i++) gyro.GetComponent<WearNTear>().Damage(new HitData { m_hitType = HitData.HitType.EnemyHit, m_damage = 150f });
            Assert.False(gyro);
        }

        [Fact]
        public void DestroyingThePluginRestoresTheCameraUnhooksRegistrationAndRemovesItsPatches()
        {
            Start();
            float gameDistance = GameCamera.instance.m_distance;
            Board(player, 0);
            Engine.Frame();
            // Destroying the manager object must restore the camera distance and leave no Harmony
            // owner on ZInput.GetButton. It must also let attack input reach the still-seated
            // player and let Fall damage through, taking the hull to 90%.
            Object.Destroy(Chainloader.ManagerObject);
            Assert.Equal(gameDistance, GameCamera.instance.m_distance);
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton))).Owners);
            player.SetControls(Vector3.forward, true, false, false, false, false, false, false, false, false, false, false);
            Assert.True(player.m_attack);
            gyro.GetComponent<WearNTear>().Damage(new HitData { m_hitType = HitData.HitType.Fall, m_damage = 150f });
            Assert.Equal(90f, Controller.HullPercent, 3);

            // If the plugin is destroyed before a world starts, the craft prefab never gets
            // registered.
            Load();
            Object.Destroy(Chainloader.ManagerObject);
            Host.StartWorld();
            Assert.Null(PrefabManager.Instance.GetPrefab(GyroPlugin.PrefabName));
        }
    }
}
