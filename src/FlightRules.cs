/*
 * Turns pilot input and sensed vehicle state into throttle, ground speed, pitch, buoyancy, hover,
 * bank and yaw values, and decides whether commands, seating, reversing, dismounting, parking and
 * hovering are allowed. The class keeps no state beyond constants, so repeated calls with the same
 * arguments give the same result. Most helpers first replace NaN or infinite inputs with zero or
 * return early, then clamp the result into a fixed range. Time-stepped helpers cap dt at 0.1 s, so
 * a long frame acts like one 100 ms step. Reverse and airbrake travel as bit flags in a float and
 * are unpacked with validation.
 */
using System;

namespace CoreGyro
{
    // Deterministic rules shared by the client simulation and dedicated-server authority.
    internal static class FlightRules
    {
        internal const float DefaultMaximumSpeedMps = 22f;
        internal const float ReverseLimit = 5f / 3.6f; // 1.388889 m/s
        internal const float ReverseCreep = 2f / 3.6f; // 2 km/h deliberate manoeuvring creep
        internal const float DismountHoldSeconds = 1.5f;
        internal const float EmptyMass = 600f;

        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Moves current toward target by at most step without overshooting: Approach(0.9, 1, 0.2)
        /// gives 1, and Approach(3, 0, 1) gives 2.
        /// </summary>
        internal static float Approach(float current, float target, float step)
        {
            return current < target ? Math.Min(target, current + step) : Math.Max(target, current - step);
        }

        /// <summary>
        /// Rates are percent per second scaled by 0.01. With increase 50 and dt 0.02 the throttle
        /// rises 0.01 per call. A stale command (fresh false) drains the throttle at the decrease
        /// rate, so lost input ramps power down instead of holding it.
        /// </summary>
        internal static float Throttle(float power, int adjustment, bool fresh, float dt,
            float increase, float decrease)
        {
            if (!Finite(power)) power = 0f;
            power = Math.Max(0f, Math.Min(1f, power));
            // A zero, negative or non-finite step returns the sanitised throttle unchanged.
            if (!Finite(dt) || dt <= 0f) return power;
            dt = Math.Min(0.1f, dt);
            return !fresh || adjustment < 0 ? Approach(power, 0f, decrease * 0.01f * dt) :
                adjustment > 0 ? Approach(power, 1f, increase * 0.01f * dt) : power;
        }

        internal static float DriveSpeed(float current, float power, bool engine, bool reverse,
            float dt, float max, float acceleration, float braking)
        {
            if (!Finite(current)) current = 0f;
            if (!Finite(power)) power = 0f;
            power = Math.Max(0f, Math.Min(1f, power));
            // The stored speed is clamped first, so values from outside can never exceed max
            // forward or the reverse limit.
            current = Math.Max(-ReverseLimit, Math.Min(max, current));
            if (!Finite(dt) || dt <= 0f) return current;
            dt = Math.Min(dt, 0.1f);
            // Reverse never asks for less than the creep speed: at power 0.2 the scaled value is
            // 0.28 m/s, so the target becomes -0.56 m/s. Forward at power 0.5 with max 22 targets
            // 11 m/s.
            float target = engine ? (reverse ? -Math.Max(ReverseCreep, ReverseLimit * power) : max * power) : 0f;
            // When speed and target have opposite signs, the speed only brakes toward zero in this
            // call. From +5 m/s with reverse selected it reaches 0 before a later call starts
            // accelerating backward. Otherwise it uses acceleration while growing in magnitude and
            // braking while shrinking.
            return current * target < 0f ? Approach(current, 0f, braking * dt) :
                Approach(current, target, (Math.Abs(target) > Math.Abs(current) ? acceleration : braking) * dt);
        }

        internal static float Pitch(float angle, float input, float dt, float rate, float limit)
        {
            if (!Finite(angle)) angle = 0f;
            if (!Finite(input)) input = 0f;
            if (!Finite(dt) || dt <= 0f) return angle;
            // Input is clamped to -1..1, so the angle changes by at most rate times dt per call
            // before the ±limit clamp.
            input = Math.Max(-1f, Math.Min(1f, input));
            return Math.Max(-limit, Math.Min(limit, angle + input * rate * Math.Min(dt, 0.1f)));
        }

        // Positive when submerged. Damping is capped to the buoyant force.
        internal static float Buoyancy(float depth, float verticalVelocity)
        {
            if (!Finite(depth) || !Finite(verticalVelocity) || depth <= 0f) return 0f;
            // Depth counts up to 0.65 m and rising velocity subtracts force. At depth 0.3 m and
            // falling at 1 m/s the result is 18 + 10 = 28. At depth 1 m and at rest it is 39.
            return Math.Max(0f, Math.Min(60f, Math.Min(depth, 0.65f) * 60f - verticalVelocity * 10f));
        }

        /// <summary>
        /// All bounds are inclusive, and a non-finite coordinate is never inside.
        /// </summary>
        internal static bool WaterColumn(float x, float z, float minX, float maxX, float minZ, float maxZ) =>
            Finite(x) && Finite(z) && x >= minX && x <= maxX && z >= minZ && z <= maxZ;

        // ZoneSystem can return this sentinel for an outside sample.
        internal static bool ValidWaterLevel(float level) => Finite(level) && level > -9999f;

        internal static bool Wet(float depth) => Finite(depth) && depth > 0f;
        /// <summary>
        /// Contact reaches 0.2 above the surface, while Wet needs the depth to be strictly
        /// positive.
        /// </summary>
        internal static bool WaterContact(float depth) => Finite(depth) && depth > -0.2f;

        // Reverse is a selected state, not an all-controls chord. R edges cannot re-enter V or air.
        internal static bool ReverseSelection(bool current, bool pressed, bool surface, bool hover) =>
            surface && !hover ? pressed ? !current : current : false;

        // The pilot identity, sender, distance, and health all participate in command authority.
        internal static bool CommandAllowed(long actor, long pilot, long sender, long actorOwner,
            float distance, bool alive) =>
            actor != 0 && actor == pilot && sender == actorOwner && alive && Finite(distance) && distance <= 12f;

        /// <summary>
        /// Seating is closer-range than commanding (3.5 m against 12 m). The seat must be empty or
        /// already held by the actor, and the actor must not equal other.
        /// </summary>
        internal static bool SeatAllowed(long actor, long occupant, long other, long sender,
            long actorOwner, float distance, bool alive) =>
            actor != 0 && sender == actorOwner && alive && Finite(distance) && distance <= 3.5f &&
            (occupant == 0 || occupant == actor) && other != actor;

        /// <summary>
        /// A received time of zero means nothing has arrived. A timestamp ahead of now, or older
        /// than 1.2 s, is rejected.
        /// </summary>
        internal static bool Fresh(float now, float received) =>
            Finite(now) && Finite(received) && received > 0f && now >= received && now - received <= 1.2f;

        internal static bool RotorReady(bool engine, float spin) => engine && Finite(spin) && spin >= 1f;

        internal static float PoweredVertical(float power, float pitch, float forwardSpeed, float climb, float descend)
        {
            power = Math.Max(0f, Math.Min(1f, power));
            // Power 0.5 is neutral. The range runs from -2.5 at zero power to +2.5 at full, so
            // power 0.8 gives 1.5.
            float rotorAuthority = (power - 0.5f) * 2f * 2.5f;
            // Only forward motion adds lift. At 10° pitch and 10 m/s it adds about 1.74, so with
            // power 0.8 the total is 3.24 before the climb clamp.
            float components = (float)Math.Sin(pitch * Math.PI / 180.0) * Math.Max(0f, forwardSpeed);
            return Math.Max(-descend, Math.Min(climb, rotorAuthority + components));
        }

        internal static int DriveFlags(bool reverse, bool airbrake) => (reverse ? 1 : 0) | (airbrake ? 2 : 0);
        /// <summary>
        /// Rejects fractional or out-of-range values such as 2.5 or 4, so a corrupt float cannot
        /// set either bit.
        /// </summary>
        internal static bool ValidDriveFlags(float value) => Finite(value) && value >= 0f && value <= 3f && value == (int)value;
        internal static bool ReverseHeld(float flags) => ValidDriveFlags(flags) && ((int)flags & 1) != 0;
        internal static bool AirbrakeHeld(float flags) => ValidDriveFlags(flags) && ((int)flags & 2) != 0;
        internal static float AirbrakeAcceleration(float velocity, float deceleration, float dt)
        {
            if (!Finite(velocity) || !Finite(deceleration) || !Finite(dt) || deceleration <= 0f || dt <= 0f) return 0f;
            // Limits the magnitude to what stops the body within one step. At 0.5 m/s,
            // deceleration 10 and dt 0.1 the result is -5, not -10, so the velocity never
            // reverses. Zero velocity gives zero.
            float magnitude = Math.Min(deceleration, Math.Abs(velocity) / dt);
            return -Math.Sign(velocity) * magnitude;
        }
        internal static bool CanDismount(bool surface, bool engine, float speed) =>
            surface && !engine && Finite(speed) && speed >= 0f && speed < 1f;

        internal static bool BlockNativeAction(string name, bool seated) =>
            seated && (name == "Hide" || name == "JoyHide" || name == "Block" || name == "JoyBlock" ||
                name == "Use" || name == "JoyUse" || name == "AutoRun" || name == "JoyAutoRun" ||
                name == "ToggleWalk" || name == "AutoPickup" || name == "JoyAutoPickup");

        internal static float OrbitZoom(float distance, float scroll)
        {
            if (!Finite(distance)) distance = 8f;
            if (!Finite(scroll)) scroll = 0f;
            // Scroll of 0.1 pulls 8 in to 7. A non-finite distance restarts from 8, and the result
            // stays within 5..20.
            return Math.Max(5f, Math.Min(20f, distance - scroll * 10f));
        }

        internal static bool CanHover(bool engine, float power) => engine && Finite(power) && power >= 0.5f;
        internal static float HoverHorizontal(float error, float velocity)
        {
            if (!Finite(error) || !Finite(velocity)) return 0f;
            // Proportional hold: an error of 1 asks for 1.6 m/s, capped at ±3. From rest that
            // gives (1.6 - 0) * 3 = 4.8, within the ±6 acceleration cap.
            float targetVelocity = Math.Max(-3f, Math.Min(3f, error * 1.6f));
            return Math.Max(-6f, Math.Min(6f, (targetVelocity - velocity) * 3f));
        }

        internal static float HoverVertical(float heightError, float input, float limit)
        {
            if (!Finite(heightError) || !Finite(input) || !Finite(limit) || limit <= 0f) return 0f;
            input = Math.Max(-1f, Math.Min(1f, input));
            // Input beyond the 0.1 deadzone overrides height holding. Otherwise the height error
            // times 1.8 is used, clamped to ±limit.
            return Math.Abs(input) > 0.1f ? input * limit :
                Math.Max(-limit, Math.Min(limit, heightError * 1.8f));
        }

        internal static bool ParkEligible(bool supported, bool water, bool engine, bool hover,
            float speed, float verticalSpeed, float angularSpeed) =>
            supported && !water && !engine && !hover && Finite(speed) && Finite(verticalSpeed) &&
            Finite(angularSpeed) && speed < 0.35f && Math.Abs(verticalSpeed) < 0.25f && angularSpeed < 0.35f;

        // The banked thrust vector's horizontal component in a coordinated turn.
        internal static float BankAcceleration(float angle, float gravity)
        {
            if (!Finite(angle) || !Finite(gravity)) return 0f;
            // A 30° bank with gravity 9.81 gives about -5.66. The angle clamp at 65° keeps tan
            // finite, and the ±18 output clamp bounds the result.
            angle = Math.Max(-65f, Math.Min(65f, angle));
            return Math.Max(-18f, Math.Min(18f, -(float)Math.Tan(angle * Math.PI / 180.0) * Math.Abs(gravity)));
        }

        // The vehicle yaw corresponding to the same coordinated turn.
        internal static float BankYaw(float lateralAcceleration, float speed)
        {
            if (!Finite(lateralAcceleration) || !Finite(speed)) return 0f;
            // Lateral acceleration divided by speed gives a turn rate in rad/s, converted here to
            // degrees. The speed floor of 5 stops it blowing up near zero: -5.66 at 10 m/s gives
            // about -32°/s.
            return Math.Max(-60f, Math.Min(60f, lateralAcceleration / Math.Max(5f, Math.Abs(speed)) * 180f / (float)Math.PI));
        }

        internal static float CombinedYaw(float bankYaw, float rudder, float rudderRate)
        {
            if (!Finite(bankYaw) || !Finite(rudder) || !Finite(rudderRate)) return 0f;
            rudder = Math.Max(-1f, Math.Min(1f, rudder));
            // Rudder adds on top of the bank-derived yaw. The sum is capped at ±120°/s, twice the
            // bank-only cap.
            return Math.Max(-120f, Math.Min(120f, bankYaw + rudder * rudderRate));
        }

        internal static float Bank(float turn, float speed, bool grounded, float maxBank)
        {
            // Forward speed is the lift source, so no bank target is accrued at zero speed.
            return grounded ? 0f : -Math.Max(-1f, Math.Min(1f, turn)) * maxBank * Math.Min(1f, Math.Max(0f, speed) / 5f);
        }
    }
}
