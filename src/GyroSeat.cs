/*
 * Handles one seat of a GyroController for the local player. It attaches the player, sends lease
 * pings, handles the hold-to-exit dismount and, for seat 0 only, turns keys into drive commands
 * sent to the vehicle. Update runs only while the player is attached to this seat's anchor. It
 * ejects the player on death, teleport or an occupancy mismatch once a 2 s grace has passed. Armed
 * flags ignore keys until they have been released since boarding, so a key still held while
 * sitting down does not steer or exit.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CoreGyro
{
    public sealed class GyroSeat : MonoBehaviour, Hoverable, Interactable, IDoodadController
    {
        [SerializeField] private int index;
        [SerializeField] private string animation = "attach_chair";
        [SerializeField] private Transform anchor;
        /// <summary>
        /// Each armed flag becomes true only once its keys are released. lastAirbrake and
        /// lastReverse hold the values last sent.
        /// </summary>
        private bool exitArmed, steeringArmed, rudderArmed, lastAirbrake;
        private bool reverseSelected, reverseArmed, lastReverse;
        private GyroController vehicle;
        /// <summary>
        /// heldAt is -1 while no dismount hold is running. The other fields are Time.time deadlines
        /// for the occupancy grace, input throttling, lease pings and the landing hint.
        /// </summary>
        private float graceUntil, inputAt, leaseAt, hintAt, heldAt = -1f;
        private int sequence;

        internal GyroController Vehicle => vehicle;
        internal Transform Anchor => anchor;

        internal void Configure(int seat, Transform point, string pose)
        {
            index = seat;
            anchor = point;
            animation = pose;
        }

        private void Awake()
        {
            vehicle = GetComponentInParent<GyroController>();
        }

        internal void BeginLocal(Player player)
        {
            if (!vehicle) vehicle = GetComponentInParent<GyroController>();
            // The grace window keeps Update from ejecting the player for an occupancy mismatch
            // during the first 2 s.
            graceUntil = Time.time + 2f;
            exitArmed = steeringArmed = rudderArmed = false;
            lastAirbrake = false;
            reverseSelected = reverseArmed = lastReverse = false;
            heldAt = -1f;
            // The pilot exits 1.65 m to the right and 0.52 m forward, and a passenger exits 1.65 m
            // to the left. The point is turned into anchor-local space because AttachStart takes
            // it as the detach offset.
            Vector3 exit = vehicle.transform.TransformPoint(new Vector3(index == 0 ? 1.65f : -1.65f, 0.25f, index == 0 ? 0.52f : 0f));
            Vector3 relative = anchor.InverseTransformPoint(exit);
            player.AttachStart(anchor, vehicle.gameObject, true, false, true, animation, relative, null);
            player.StartDoodadControl(this);
            if (index == 0) player.Message(MessageHud.MessageType.Center,
                "Shift: throttle + | Ctrl: throttle - | S: nose up | W: nose down | A/D: bank | Q/E: rudder | R: reverse/forward | RMB: brake | V: hover | Space/C: vertical | Hold E parked, engine off: exit");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use does nothing, and the method returns false even when it sends a seat
            // request.
            if (hold) return false;
            if (user is Player player && vehicle) vehicle.RequestSeat(player, index);
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverName() => Localization.instance.Localize(index == 0 ? "$cg_pilot" : "$cg_passenger");
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            string text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (index == 0 ? "$cg_enter" : "$cg_grip");
            if (vehicle) text += "\n" + Mathf.RoundToInt(vehicle.DisplaySpeed * 3.6f) + " km/h | " + (vehicle.EngineOn ? "Engine on" : "Engine off");
            return Localization.instance.Localize(text);
        }

        public bool IsValid() => this && vehicle && vehicle.Valid;
        public Component GetControlledComponent() => this;
        public Vector3 GetPosition() => anchor ? anchor.position : transform.position;
        /// <summary>
        /// Driving is read straight from the keys in Update, so the movement vectors from the
        /// doodad system are ignored.
        /// </summary>
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
        }

        public void OnUseStop(Player player)
        {
            // The frame is marked before detaching, so the exit key press is still claimed in this
            // frame.
            GyroInputBlock.MarkSeatFrame();
            if (vehicle) vehicle.Release(player, index);
            player.AttachStop();
            heldAt = -1f;
        }

        private bool InputBlocked() => (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() ||
            TextInput.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible();

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (!player || !vehicle || !vehicle.Valid || !anchor || player.GetAttachPoint() != anchor) return;
            // Once the grace has passed, the seat ejects the player if the vehicle reports a
            // different occupant ID.
            if (player.IsDead() || player.IsTeleporting() || (Time.time > graceUntil && vehicle.Occupant(index) != player.GetPlayerID()))
            {
                player.AttachStop();
                player.StopDoodadControl();
                return;
            }
            // Claim these keys before the native Player.Update polls them later this frame.
            GyroInputBlock.MarkSeatFrame();
            GyroPlugin config = GyroPlugin.Instance;
            if (!config) return;
            if (Time.time >= leaseAt)
            {
                // Pings the vehicle at most every 0.5 s while seated.
                leaseAt = Time.time + 0.5f;
                vehicle.Ping(player, index);
            }
            bool blocked = InputBlocked();
            if (!GyroKeys.Held(config.RudderLeft.Value) && !GyroKeys.Held(config.RudderRight.Value)) rudderArmed = true;
            if (!GyroKeys.Held(config.Left.Value) && !GyroKeys.Held(config.Right.Value)) steeringArmed = true;
            bool exit = GyroKeys.Held(config.Exit.Value);
            if (!exit) exitArmed = true;
            if (!blocked && exitArmed && exit)
            {
                // Dismounting needs the vehicle on the surface with the engine off and speed under
                // 1. The exit key must then be held for 1.5 s, measured from heldAt. Releasing the
                // key or failing the conditions restarts the timer.
                if (FlightRules.CanDismount(vehicle.Grounded, vehicle.EngineOn, vehicle.DisplaySpeed))
                {
                    if (heldAt < 0f) heldAt = Time.time;
                    if (Time.time - heldAt >= FlightRules.DismountHoldSeconds)
                    {
                        player.StopDoodadControl();
                        return;
                    }
                }
                else
                {
                    heldAt = -1f;
                    // The landing hint appears at most once every 3 s, and only while the engine
                    // is already off.
                    if (!vehicle.EngineOn && Time.time > hintAt)
                    {
                        hintAt = Time.time + 3f;
                        player.Message(MessageHud.MessageType.Center, "$cg_land");
                    }
                }
            }
            else heldAt = -1f;
            // Passengers stop here, so only the pilot seat sends actions and drive input.
            if (index != 0) return;
            // Action code 1 is sent for the headlight key and code 2 for the hover key.
            if (!blocked && GyroKeys.Down(config.Headlights.Value)) vehicle.Action(player, 1);
            if (!blocked && GyroKeys.Down(config.Hover.Value)) vehicle.Action(player, 2);
            if (!GyroKeys.Held(config.Reverse.Value)) reverseArmed = true;
            // Reverse only toggles on a fresh key-down once the key has been released since
            // boarding, and never while a chat, console or menu has input.
            bool reversePress = !blocked && reverseArmed && GyroKeys.Down(config.Reverse.Value);
            bool wantedReverse = FlightRules.ReverseSelection(reverseSelected, reversePress,
                vehicle.Grounded, vehicle.HoverOn);
            if (wantedReverse != reverseSelected && reversePress)
                player.Message(MessageHud.MessageType.Center,
                    wantedReverse ? "Reverse selected - Shift to increase throttle" : "Forward selected");
            reverseSelected = wantedReverse;
            bool brake = !blocked && GyroKeys.RightMouseHeld();
            // Input is sent at most every 0.1 s, but a change in brake or reverse selection goes
            // out at once.
            if (Time.time < inputAt && brake == lastAirbrake && reverseSelected == lastReverse) return;
            inputAt = Time.time + 0.1f;
            lastAirbrake = brake;
            lastReverse = reverseSelected;
            float turn = blocked || !steeringArmed ? 0f :
                (GyroKeys.Held(config.Right.Value) ? 1f : 0f) - (GyroKeys.Held(config.Left.Value) ? 1f : 0f);
            // If both throttle keys are held, the brake key wins (-1).
            int adjust = blocked ? 0 : GyroKeys.Held(config.Brake.Value) ? -1 : GyroKeys.Held(config.Accelerate.Value) ? 1 : 0;
            float pitch = blocked ? 0f : (GyroKeys.Held(config.PitchUp.Value) ? 1f : 0f) - (GyroKeys.Held(config.PitchDown.Value) ? 1f : 0f);
            float vertical = blocked ? 0f : (GyroKeys.Held(config.VerticalUp.Value) ? 1f : 0f) - (GyroKeys.Held(config.VerticalDown.Value) ? 1f : 0f);
            float rudder = blocked || !rudderArmed ? 0f : (GyroKeys.Held(config.RudderRight.Value) ? 1f : 0f) - (GyroKeys.Held(config.RudderLeft.Value) ? 1f : 0f);
            // Each send carries a sequence number one higher than the last.
            vehicle.SendInput(player, ++sequence, adjust, reverseSelected, turn, pitch, vertical, rudder, brake);
        }
    }
}
