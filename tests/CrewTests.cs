/*
 * Checks who may hold the two seats and how crew leave or lose them. The rules covered are seat
 * claims and refusals, ward permission, the hold-E exit with its placement beside the hull,
 * blocking of native controls while seated, clearing of stale or dead occupants, and resuming
 * flight state from the shared ZDO after ownership changes. A second local player stands in for
 * another client. The tests switch Player.m_localPlayer before each Board call so the seat is
 * claimed by the intended player.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace CoreGyro.Tests
{
    public sealed class CrewTests : GyroTest
    {
        /// <summary>
        /// The craft's networked record. The tests write its keys directly to act as another peer.
        /// </summary>
        ZDO State => gyro.GetComponent<ZNetView>().GetZDO();

        /// <summary>Another client on this machine: the host hands it the local player's part.</summary>
        Player Second(Vector3 at)
        {
            var other = Player.Spawn(at);
            Engine.Frame();
            return other;
        }

        [Fact]
        public void PilotAndPassengerClaimTheirSeatsAndRefusalsSayFull()
        {
            Start();
            var passenger = Second(new Vector3(0f, 0f, -1f));
            // Seat 0 is the pilot seat. Before anyone boards, its hover text shows the prompt,
            // speed and engine state.
            Assert.Equal("Core Gyro Pilot Seat\n[<color=yellow><b>E</b></color>] Take the controls\n0 km/h | Engine off", player.GetHoverText(Host.Seat(gyro, 0)));
            Player.m_localPlayer = passenger;
            // Seat 1 is the passenger seat, which attaches to the mast anchor. A successful claim
            // posts no message.
            Board(passenger, 1);
            Assert.Equal(Host.Seat(gyro, 1).GetComponent<GyroSeat>(), passenger.GetDoodadController());
            Assert.Equal("PassengerMastAnchor", passenger.GetAttachPoint().name);
            Assert.Empty(passenger.m_messages);
            Player.m_localPlayer = player;
            // A taken seat is refused with a message rather than silently.
            Board(player, 1);
            Assert.Equal("That seat is not available.", player.m_messages.Single());
            // From 3 m away the free pilot seat is also refused with the same message. This
            // matches the 3.5 m limit asserted in FlightRulesTests.
            player.transform.position = new Vector3(-3f, 0f, 0f);
            Board(player, 0);
            Assert.Equal(2, player.m_messages.Count(m => m == "That seat is not available."));
            player.transform.position = Vector3.zero;
            // Back in range, the claim succeeds. Both occupants are recorded, the pilot gets the
            // control hint, and each seat plays its own attach animation.
            Board(player, 0);
            Assert.Equal(player.GetPlayerID(), Controller.Occupant(0));
            Assert.Equal(passenger.GetPlayerID(), Controller.Occupant(1));
            Assert.StartsWith("Shift: throttle +", player.m_messages.Last());
            Assert.Equal(player.GetAttachPoint().position, player.transform.position);
            Assert.Equal(("attach_chair", "attach_mast"), (player.m_attachAnimation, passenger.m_attachAnimation));
        }

        [Fact]
        public void AWardThatDoesNotPermitThePlayerKeepsTheSeatsFree()
        {
            Start();
            // A ward created by another player (99) that does not list this player blocks
            // boarding, and no occupant is recorded. Adding the player to m_permitted is enough to
            // allow it.
            var ward = new GameObject("guard_stone");
            ward.AddComponent<ZNetView>();
            ward.AddComponent<Piece>().SetCreator(99L);
            var area = ward.AddComponent<PrivateArea>();
            Board(player, 0);
            Assert.False(player.IsAttached());
            Assert.Equal(0L, Controller.Occupant(0));
            area.m_permitted.Add(player.GetPlayerID());
            Board(player, 0);
            Assert.True(player.IsAttached());
        }

        [Fact]
        public void HoldingEOnTheGroundWithTheEngineOffPutsTheCrewBesideTheCraft()
        {
            Start();
            var passenger = Second(new Vector3(0f, 0f, -1f));
            Player.m_localPlayer = passenger;
            Board(passenger, 1);
            // The exit needs E held for between 1.4 s and 1.6 s. The passenger is then released,
            // seat 1 cleared, and the passenger placed at the left-hand spot in the craft's local
            // space.
            Input.Press(KeyCode.E);
            Engine.Run(1.4f);
            Assert.True(passenger.IsAttached());
            Engine.Run(0.2f);
            Input.Release(KeyCode.E);
            Assert.False(passenger.IsAttached());
            Assert.Equal(0L, Controller.Occupant(1));
            Assert.True(Vector3.Distance(gyro.transform.TransformPoint(new Vector3(-1.65f, 0.25f, 0f)), passenger.transform.position) < 0.05f);
            Player.m_localPlayer = player;
            Board(player, 0);
            // With the engine running, even a 2 s hold of E does not let the pilot out. Cutting
            // the throttle and holding the brake first does, and the pilot lands at the right-hand
            // spot without a landing hint.
            Host.Hold(KeyCode.LeftShift, 0.3f);
            Host.Hold(KeyCode.E, 2f);
            Assert.True(player.IsAttached());
            Host.Hold(KeyCode.LeftControl, 0.5f);
            Host.Hold(KeyCode.Mouse1, 1f);
            Host.Hold(KeyCode.E, 1.6f);
            Assert.False(player.IsAttached());
            Assert.True(Vector3.Distance(gyro.transform.TransformPoint(new Vector3(1.65f, 0.25f, 0.52f)), player.transform.position) < 0.05f);
            Assert.DoesNotContain(player.m_messages, m => m.StartsWith("Land"));
        }

        [Fact]
        public void WhileAirborneOrMovingHoldingEOnlyHintsEveryThreeSeconds()
        {
            Start();
            Board(player, 0);
            // After a climb on full throttle, the engine is cut while the craft still moves. A 4 s
            // hold of E then yields exactly two hints, which is how the three-second repeat is
            // checked.
            Host.Hold(KeyCode.LeftShift, 1f);
            Engine.Run(2f);
            Host.Hold(KeyCode.LeftControl, 1f);
            Assert.False(Controller.EngineOn);
            Assert.True(Controller.DisplaySpeed > 1f);
            Host.Hold(KeyCode.E, 4f);
            Assert.True(player.IsAttached());
            Assert.Equal(2, player.m_messages.Count(m => m == "Land and come to a stop, then hold E to exit."));
        }

        [Fact]
        public void SeatedPlayersDoNotWalkFightOrUseNativeButtons()
        {
            Start();
            // R maps to the native Hide button. It must read as pressed before boarding so that
            // its later blocking is meaningful.
            Input.Press(KeyCode.R);
            Engine.Frame();
            Assert.True(ZInput.GetButton("Hide"));
            Board(player, 0);
            // While seated, SetControls drops movement and every combat and stance flag, and Hide
            // reads as released.
            player.SetControls(Vector3.forward, true, true, true, true, true, true, true, true, true, true, true);
            Assert.Equal(Vector3.zero, player.m_moveDir);
            Assert.False(player.m_attack || player.m_attackHold || player.m_secondaryAttack || player.m_block || player.m_jump || player.m_crouch || player.m_run || player.m_autoRun || player.m_dodge);
            Engine.Frame();
            Assert.False(ZInput.GetButton("Hide"));
            // After the player detaches, Hide stays blocked for that frame and one more, and only
            // reads pressed again on the second frame. Controls then pass through unchanged.
            Input.Press(KeyCode.E);
            while (player.IsAttached()) Engine.Frame();
            Assert.False(ZInput.GetButton("Hide"));
            Engine.Frame();
            Assert.False(ZInput.GetButton("Hide"));
            Engine.Frame();
            Assert.True(ZInput.GetButton("Hide"));
            player.SetControls(Vector3.forward, true, false, false, false, false, false, true, false, false, false, false);
            Assert.Equal(Vector3.forward, player.m_moveDir);
            Assert.True(player.m_attack && player.m_jump);
        }

        [Fact]
        public void StaleOrDeadCrewIsClearedAndAnEmptyCraftShutsDown()
        {
            Start();
            var passenger = Second(new Vector3(0f, 0f, -1f));
            Player.m_localPlayer = passenger;
            Board(passenger, 1);
            Player.m_localPlayer = player;
            // The passenger is no longer the local player, so nothing refreshes its seat. The
            // claim survives 4 s but is cleared by 6.2 s.
            Engine.Run(4f);
            Assert.Equal(passenger.GetPlayerID(), Controller.Occupant(1));
            Engine.Run(2.2f);
            Assert.Equal(0L, Controller.Occupant(1));

            Board(player, 0);
            Host.Hold(KeyCode.LeftShift, 0.2f);
            Engine.Frame();
            Assert.True(Controller.EngineOn);
            // A dead pilot is detached on the next frame. By 3.2 s later the seat is cleared, and
            // with nobody aboard the engine is off at zero power.
            player.m_dead = true;
            Engine.Frame();
            Assert.False(player.IsAttached());
            Engine.Run(3.2f);
            Assert.Equal(0L, Controller.Occupant(0));
            Assert.False(Controller.EngineOn);
            Assert.Equal(0f, Controller.PowerPercent);
        }

        [Fact]
        public void APlayerWhoseSeatRecordIsClearedIsEjected()
        {
            Start();
            Board(player, 0);
            Engine.Run(2.1f);
            // Zeroing the pilot key in the ZDO, after 2.1 s of sitting, ejects the seated player
            // on the next frame and clears its controller.
            State.Set("cg_pilot_v1", 0L);
            Engine.Frame();
            Assert.False(player.IsAttached());
            Assert.Null(player.GetDoodadController());
        }

        [Fact]
        public void ANewOwnerResumesThrottlePitchAndHoverFromTheZdo()
        {
            Start();
            Board(player, 0);
            Host.Hold(KeyCode.LeftShift, 2f);
            Engine.Run(3f);
            // Handing ownership to session 2 and back simulates another peer flying the craft and
            // writing its power, hover and hover-point keys in between.
            State.SetOwner(2L);
            Engine.Frame();
            // The other peer flew it meanwhile and shared its state.
            var point = gyro.transform.position + new Vector3(3f, 0f, 0f);
            State.Set("cg_power_v2", 0.9f);
            State.Set("cg_hover_v1", true);
            State.Set("cg_hover_point_v1", point);
            State.Set("cg_hover_lock_v1", true);
            State.SetOwner(ZDOMan.GetSessionID());
            Engine.Run(10f);
            // After 10 s the local owner has picked up the shared values: power near 90%, hover on
            // and held within 1 m of the written point.
            Assert.InRange(Controller.PowerPercent, 85f, 90f);
            Assert.True(Controller.HoverOn);
            Assert.True(Vector3.Distance(point, gyro.transform.position) < 1f);
            State.Set("cg_hover_v1", false);
            State.SetOwner(2L);
            Engine.Frame();
            // A pitch written while another peer owns the craft is read back once ownership
            // returns.
            State.Set("cg_pitch_v2", 7f);
            State.SetOwner(ZDOMan.GetSessionID());
            Engine.Frame();
            Assert.Equal(7f, Controller.DisplayPitch, 1);
        }
    }
}
