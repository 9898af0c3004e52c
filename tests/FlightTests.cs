/*
 * Flies the craft through the host with real key presses and checks what the pilot sees and what
 * the craft does. This covers throttle, reverse, turning, pitch, airbrake, the 500 m ceiling,
 * hover modes and the survey light, plus the HUD text and its hiding behind open windows. It also
 * checks that controls sent over the network with a bad actor, order or value are dropped, and
 * that a server with no graphics device builds no visuals but still flies. Keys held through Host
 * run frames for their duration, so elapsed time adds up across steps.
 */
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace CoreGyro.Tests
{
    public sealed class FlightTests : GyroTest
    {
        ZDO State => gyro.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// All HUD labels drawn in the last frame, joined into one string for substring asserts.
        /// </summary>
        string Hud => string.Join(" | ", GUI.Labels);

        [Fact]
        public void ThePilotsKeysDriveThrottleClimbTurnPitchReverseAndBrake()
        {
            Start();
            Board(player, 0);
            var rotor = gyro.transform.Find("GyroModel/MainRotor");
            var sound = gyro.GetComponentInChildren<AudioSource>();
            Host.Hold(KeyCode.LeftShift, 1f);
            Engine.Frame();
            // One second of Shift sets 23–34% power, starts the engine and starts the sound
            // playing.
            Assert.InRange(Controller.PowerPercent, 23f, 34f);
            Assert.True(Controller.EngineOn && sound.isPlaying && sound.volume > 0f);
            // R toggles reverse. Afterwards the craft's velocity along its forward axis turns
            // negative.
            Host.Tap(KeyCode.R);
            Engine.Run(0.2f);
            Assert.True(Controller.ReverseSelected);
            Assert.Equal("Reverse selected - Shift to increase throttle", player.m_messages.Last());
            Engine.Run(1.5f);
            Assert.True(Vector3.Dot(gyro.GetComponent<Rigidbody>().linearVelocity, gyro.transform.forward) < 0f);
            Host.Tap(KeyCode.R);
            Assert.Equal("Forward selected", player.m_messages.Last());
            // Past half throttle the craft climbs above 2 m, and the rotor turns. Sound pitch is
            // 0.62 plus 0.009 per power percent, so 100% gives 1.52.
            Host.Hold(KeyCode.LeftShift, 1.5f);
            Engine.Run(2f);
            Assert.True(gyro.transform.position.y > 2f, "climbs past half throttle once the rotor is up");
            Assert.NotEqual(Quaternion.identity, rotor.localRotation);
            Assert.Equal(0.62f + Controller.PowerPercent * 0.009f, sound.pitch, 3);
            // Power is stored in the ZDO as a fraction, so 60% is written as 0.6.
            Assert.Equal(Controller.PowerPercent / 100f, State.GetFloat("cg_power_v2"), 3);
            Host.Tap(KeyCode.R);
            Engine.Run(0.2f);
            Assert.False(Controller.ReverseSelected);
            Assert.Equal("Forward selected", player.m_messages.Last());

            float heading = gyro.transform.eulerAngles.y;
            // D turns right and Q turns left; each is checked against a range of heading change.
            Host.Hold(KeyCode.D, 1.5f);
            Assert.InRange(Mathf.DeltaAngle(heading, gyro.transform.eulerAngles.y), 10f, 90f);
            Engine.Run(2f);
            heading = gyro.transform.eulerAngles.y;
            Host.Hold(KeyCode.Q, 1f);
            Assert.InRange(Mathf.DeltaAngle(heading, gyro.transform.eulerAngles.y), -80f, -20f);
            // S raises pitch into the 20–30 range. Three seconds of W reaches the -35 limit.
            Host.Hold(KeyCode.S, 1f);
            Assert.InRange(Controller.DisplayPitch, 20f, 30f);
            Host.Hold(KeyCode.W, 3f);
            Assert.Equal(-35f, Controller.DisplayPitch, 1);
            Host.Hold(KeyCode.S, 1.4f);

            float speed = Controller.DisplaySpeed;
            // Holding the right mouse button engages the airbrake, which sheds more than 5 km/h
            // within a second.
            Input.Press(KeyCode.Mouse1);
            Engine.Run(1f);
            Assert.True(Controller.AirbrakeOn);
            Assert.True(Controller.DisplaySpeed < speed - 5f);
            Input.Release(KeyCode.Mouse1);
            // Holding Control long enough takes power to 0 and shuts the engine off.
            Host.Hold(KeyCode.LeftControl, 3f);
            Engine.Frame();
            Assert.False(Controller.EngineOn);
            Assert.Equal(0f, Controller.PowerPercent);
        }

        [Fact]
        public void TheCraftDoesNotClimbPastFiveHundredMetres()
        {
            Start();
            Board(player, 0);
            Host.Hold(KeyCode.LeftShift, 4f);
            // The craft is lifted to about 495 m and pitched for a climb. After 10 s it stays
            // between 499 and 504 m, and hover climb with Space cannot push it higher.
            gyro.transform.position += Vector3.up * 495f;
            Host.Hold(KeyCode.S, 1f);
            Engine.Run(10f);
            Assert.InRange(gyro.transform.position.y, 499f, 504f);
            Assert.True(gyro.GetComponent<Rigidbody>().linearVelocity.y < 0.5f);
            Host.Tap(KeyCode.V);
            Host.Hold(KeyCode.Space, 5f);
            Assert.True(Controller.HoverOn);
            Assert.InRange(gyro.transform.position.y, 499f, 504f);
        }

        [Fact]
        public void InputThatFailsValidationChangesNothing()
        {
            Start();
            Board(player, 0);
            var passenger = Player.Spawn(new Vector3(0f, 0f, -1f));
            Player.m_localPlayer = passenger;
            Board(passenger, 1);
            var view = gyro.GetComponent<ZNetView>();
            // Sends the control RPC directly: actor, sequence number, then an adjustment vector
            // whose x is the throttle input.
            void Send(long actor, int sequence, float adjust) =>
                view.InvokeRPC("cg_controls_v5", actor, sequence, new Vector3(adjust, 0f, 0f), Vector3.zero);
            // The passenger's id cannot command the pilot seat, and an input of 1.5 is out of
            // range, so the engine stays off.
            Send(passenger.GetPlayerID(), 1, 1f);
            Send(player.GetPlayerID(), 2, 1.5f);
            Engine.Run(0.5f);
            Assert.False(Controller.EngineOn);
            Send(player.GetPlayerID(), 10, 1f);
            Engine.Run(0.5f);
            // Sequence 9 is older than 10, and 11 carries NaN, so both are dropped. The throttle
            // keeps rising from the last valid +1 input.
            Send(player.GetPlayerID(), 9, -1f);
            Send(player.GetPlayerID(), 11, float.NaN);
            float power = Controller.PowerPercent;
            Engine.Run(0.5f);
            Assert.True(Controller.PowerPercent > power);
        }

        [Fact]
        public void HoverEngagesFromHalfThrottleBrakesAndHoldsItsPoint()
        {
            Start();
            Board(player, 0);
            // Below 50% throttle, V only posts the hint. At higher throttle, hover first brakes
            // and then holds its point within 1 m.
            Host.Hold(KeyCode.LeftShift, 1f);
            Host.Tap(KeyCode.V);
            Assert.Equal("Set throttle to at least 50% to engage hover.", player.m_messages.Last());
            Host.Hold(KeyCode.LeftShift, 1.5f);
            Engine.Run(3f);
            Host.Tap(KeyCode.V);
            Engine.Run(0.3f);
            Assert.Contains("HOVER - BRAKING", Hud);
            Engine.Run(5f);
            Assert.Contains("HOVER - POSITION HOLD", Hud);
            var held = gyro.transform.position;
            Engine.Run(5f);
            Assert.True(Vector3.Distance(held, gyro.transform.position) < 1f);
            // Space raises the held height by 3–6 m, and C lowers it again.
            Host.Hold(KeyCode.Space, 1f);
            Engine.Run(0.5f);
            Assert.InRange(gyro.transform.position.y - held.y, 3f, 6f);
            Host.Hold(KeyCode.C, 0.5f);
            Engine.Run(0.5f);
            Assert.InRange(gyro.transform.position.y - held.y, 0.5f, 3.5f);
            // Throttle cut below half shows LOW POWER, and further cutting turns hover off.
            Host.Hold(KeyCode.LeftControl, 1f);
            Assert.Contains("HOVER - LOW POWER", Hud);
            Host.Hold(KeyCode.LeftControl, 1f);
            Engine.Frame();
            Assert.False(Controller.HoverOn);
        }

        [Fact]
        public void TheSurveyLightNeedsTheEngineAndGoesOutWithIt()
        {
            Start();
            Board(player, 0);
            var light = gyro.GetComponentInChildren<Light>(true);
            // H only lights the lamp while the engine runs. Turning the engine off puts the lamp
            // out and clears LampsOn.
            Host.Tap(KeyCode.H);
            Assert.Equal("No power: start the engine to use the survey light.", player.m_messages.Last());
            Host.Hold(KeyCode.LeftShift, 0.3f);
            Host.Tap(KeyCode.H);
            Engine.Frame();
            Assert.True(light.enabled && Controller.LampsOn);
            Engine.Run(0.3f);
            Host.Tap(KeyCode.H);
            Engine.Frame();
            Assert.False(light.enabled);
            Engine.Run(0.3f);
            Host.Tap(KeyCode.H);
            Host.Hold(KeyCode.LeftControl, 1f);
            Engine.Frame();
            Assert.False(light.enabled || Controller.LampsOn);
        }

        [Fact]
        public void TheHudShowsTheFlightStateOnlyWhileSeatedAndNoWindowIsOpen()
        {
            Start();
            Engine.Frame();
            Assert.Empty(GUI.Labels);
            Board(player, 0);
            // With the engine off, the first eight labels appear in this fixed order. PARKED shows
            // after a second on the ground.
            Assert.Equal(new[] { "CORE GYRO", "ENGINE OFF", "THROTTLE   0%", "SPEED  0.0 km/h", "HEIGHT  0.0 m", "PITCH  0 deg", "HULL  100%", "CRUISE" }, GUI.Labels.Take(8));
            Engine.Run(1f);
            Assert.Contains("PARKED", GUI.Labels);
            Host.Hold(KeyCode.LeftShift, 1f);
            Engine.Frame();
            Assert.Contains("STARTING...", GUI.Labels);
            // Texture 3 is the throttle bar, which is 320 wide at full power.
            Assert.Equal(320f * Controller.PowerPercent / 100f, GUI.Textures[3].rect.width, 1);
            Host.Tap(KeyCode.R);
            Engine.Run(0.2f);
            Assert.Contains("REVERSE SELECTED", GUI.Labels);
            Input.Press(KeyCode.Mouse1);
            Engine.Run(0.2f);
            Assert.Contains("BRAKE HELD", GUI.Labels);
            Assert.Contains("ENGINE RUNNING", GUI.Labels);
            Input.Release(KeyCode.Mouse1);
            // Any open inventory, menu or console hides every label.
            InventoryGui.m_visible = true;
            Engine.Frame();
            Assert.Empty(GUI.Labels);
            InventoryGui.m_visible = false;
            Menu.m_visible = true;
            Engine.Frame();
            Assert.Empty(GUI.Labels);
            Menu.m_visible = false;
            Console.m_visible = true;
            Engine.Frame();
            Console.m_visible = false;
            Assert.Empty(GUI.Labels);
        }

        [Fact]
        public void AHeadlessServerHasNoHudLightSoundOrIconButStillFlies()
        {
            // With a null graphics device, the prefab has no icon and the plugin adds no HUD. The
            // craft has no light or audio, and its renderers are disabled, but it still climbs
            // above 1 m.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            try
            {
                Start();
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(GyroPlugin.PrefabName);
                Assert.Null(prefab.GetComponent<Piece>().m_icon);
                Assert.Null(BepInEx.Bootstrap.Chainloader.ManagerObject.GetComponent<GyroHUD>());
                Assert.Empty(gyro.GetComponentsInChildren<Light>(true));
                Assert.Empty(gyro.GetComponentsInChildren<AudioSource>(true));
                Assert.All(gyro.GetComponentsInChildren<MeshRenderer>(true), r => Assert.False(r.enabled));
                Board(player, 0);
                Host.Hold(KeyCode.LeftShift, 2.5f);
                Engine.Run(2f);
                Assert.True(gyro.transform.position.y > 1f);
            }
            finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11; }
        }
    }
}
