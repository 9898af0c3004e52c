/*
 * Unit tests for the pure FlightRules functions, with no game host involved. They cover throttle,
 * drive speed, pitch, climb, hover steering, buoyancy, banking and yaw, drive flags and airbrake,
 * seat and command checks, and the surface rules. Each assert feeds fixed numbers, so the expected
 * values below can be traced by hand; several cases check that NaN or infinity input falls back to
 * a safe default.
 */
using Xunit;

namespace CoreGyro.Tests
{
    public sealed class FlightRulesTests
    {
        [Fact]
        public void ThrottleMovesAtItsRatesHoldsAndDecaysWithoutFreshInput()
        {
            // With rates of 50% per second up and 40% per second down and a 0.1 s step, throttle
            // rises from 0 to 0.05. From 0.5 it falls to 0.46.
            Assert.Equal(0.05f, FlightRules.Throttle(0f, 1, true, 0.1f, 50f, 40f), 4);
            Assert.Equal(0.46f, FlightRules.Throttle(0.5f, -1, true, 0.1f, 50f, 40f), 4);
            // Without fresh input, throttle decays at the down rate even when the input says up.
            Assert.Equal(0.46f, FlightRules.Throttle(0.5f, 1, false, 0.1f, 50f, 40f), 4);
            Assert.Equal(0.5f, FlightRules.Throttle(0.5f, 0, true, 0.1f, 50f, 40f));
            // A 5 s step yields the same 0.05 as 0.1 s, so the step is clamped to 0.1. Results are
            // held within 0 to 1, and NaN becomes 0.
            Assert.Equal(0.05f, FlightRules.Throttle(0f, 1, true, 5f, 50f, 40f), 4);
            Assert.Equal(1f, FlightRules.Throttle(0.99f, 1, true, 0.1f, 50f, 40f));
            Assert.Equal(0f, FlightRules.Throttle(float.NaN, 0, true, 0.1f, 50f, 40f));
        }

        [Fact]
        public void DriveSpeedAcceleratesBrakesAndReversesOnlyThroughZero()
        {
            // Acceleration is 3 per second, so a 0.1 s step adds 0.3. Without drive, braking at 5
            // per second takes 10 down to 9.5.
            Assert.Equal(0.3f, FlightRules.DriveSpeed(0f, 1f, true, false, 0.1f, 22f, 3f, 5f), 4);
            Assert.Equal(9.5f, FlightRules.DriveSpeed(10f, 1f, false, false, 0.1f, 22f, 3f, 5f), 4);
            // Reverse from standstill gives -0.3. From -0.5 the result is limited to
            // -ReverseCreep.
            Assert.Equal(-0.3f, FlightRules.DriveSpeed(0f, 0f, true, true, 0.1f, 22f, 3f, 5f), 4);
            Assert.Equal(-FlightRules.ReverseCreep, FlightRules.DriveSpeed(-0.5f, 0f, true, true, 0.1f, 22f, 3f, 5f), 4);
            // Reverse while moving forward brakes first (1 minus 0.5), so the direction only flips
            // after passing zero.
            Assert.Equal(0.5f, FlightRules.DriveSpeed(1f, 1f, true, true, 0.1f, 22f, 3f, 5f), 4);
            // Large reverse speeds clamp to -ReverseLimit, and infinity falls back to 0.
            Assert.Equal(-FlightRules.ReverseLimit, FlightRules.DriveSpeed(-50f, 0f, false, false, 0f, 22f, 3f, 5f));
            Assert.Equal(0f, FlightRules.DriveSpeed(float.PositiveInfinity, 1f, true, false, 0f, 22f, 3f, 5f));
        }

        [Fact]
        public void PitchAndPoweredClimbStayWithinTheirLimits()
        {
            // The 1 s step is clamped to 0.1, so pitch moves 25 × 0.1 = 2.5 degrees. 34 plus any
            // step is capped at 35, and NaN starts from 0 (giving -2.5).
            Assert.Equal(32.5f, FlightRules.Pitch(30f, 1f, 1f, 25f, 35f), 4);
            Assert.Equal(35f, FlightRules.Pitch(34f, 3f, 0.1f, 25f, 35f));
            Assert.Equal(-2.5f, FlightRules.Pitch(float.NaN, -1f, 0.1f, 25f, 35f), 4);
            Assert.Equal(2.5f, FlightRules.PoweredVertical(1f, 0f, 0f, 6f, 6f), 4);
            Assert.Equal(5f, FlightRules.PoweredVertical(0.5f, 30f, 10f, 6f, 6f), 3);
            // Powered vertical speed is held to +6 when climbing and to -3 when the descent limit
            // is 3.
            Assert.Equal(6f, FlightRules.PoweredVertical(0.5f, 30f, 20f, 6f, 6f), 4);
            Assert.Equal(-3f, FlightRules.PoweredVertical(0f, -30f, 10f, 6f, 3f), 4);
            Assert.Equal(-2.5f, FlightRules.PoweredVertical(0f, -30f, -10f, 6f, 6f), 4);
        }

        [Fact]
        public void HoverNeedsHalfThrottleAndSteersBackToItsPointAndHeight()
        {
            // Hover needs the flag and at least 0.5 throttle; 0.49 is refused.
            Assert.True(FlightRules.CanHover(true, 0.5f));
            Assert.False(FlightRules.CanHover(true, 0.49f));
            Assert.False(FlightRules.CanHover(false, 1f));
            // Horizontal hover steering gives 4.8 for an error of 1 and is capped at ±6.
            Assert.Equal(4.8f, FlightRules.HoverHorizontal(1f, 0f), 4);
            Assert.Equal(6f, FlightRules.HoverHorizontal(10f, 0f));
            Assert.Equal(-6f, FlightRules.HoverHorizontal(0f, 5f));
            // Vertical hover steering gives 1.8 per unit (2 gives 3.6) and is capped at the third
            // argument. A limit of 0 yields 0.
            Assert.Equal(3.6f, FlightRules.HoverVertical(2f, 0f, 5f), 4);
            Assert.Equal(5f, FlightRules.HoverVertical(10f, 0f, 5f));
            Assert.Equal(-5f, FlightRules.HoverVertical(10f, -1f, 5f));
            Assert.Equal(1.8f, FlightRules.HoverVertical(1f, 0.05f, 5f), 4);
            Assert.Equal(0f, FlightRules.HoverVertical(1f, 0f, 0f));
        }

        [Fact]
        public void BuoyancyGrowsWithDepthAndIsDampedByRisingSpeed()
        {
            // Lift is zero above the surface (depth -0.1) and is cancelled entirely by a rising
            // speed of 5.
            Assert.Equal(20f, FlightRules.Buoyancy(0.5f, 1f), 4);
            Assert.Equal(39f, FlightRules.Buoyancy(2f, 0f), 4);
            Assert.Equal(0f, FlightRules.Buoyancy(-0.1f, 0f));
            Assert.Equal(0f, FlightRules.Buoyancy(0.5f, 5f));
            // Water contact reaches down to 0.1 below the surface but not to 0.3. A level of
            // -10000 is treated as invalid.
            Assert.True(FlightRules.WaterContact(-0.1f));
            Assert.False(FlightRules.WaterContact(-0.3f));
            Assert.False(FlightRules.ValidWaterLevel(-10000f));
            Assert.False(FlightRules.WaterColumn(5f, 0f, -1f, 1f, -1f, 1f));
        }

        [Fact]
        public void BankTurnsTheCraftAndRudderAddsYaw()
        {
            // Lateral acceleration equals gravity times the tangent of the bank: tan 30° × 9.81 ≈
            // 5.664, with the sign following gravity. 80° would give about 55.6 and is clamped to
            // 18.
            Assert.Equal(-5.664f, FlightRules.BankAcceleration(30f, -9.81f), 3);
            Assert.Equal(-18f, FlightRules.BankAcceleration(80f, -9.81f));
            // Yaw rate is acceleration over speed, in degrees per second. -5.66 / 2 is about
            // -162°/s, clamped to -60; 5 / 20 = 0.25 rad/s, which is 14.32°/s.
            Assert.Equal(-60f, FlightRules.BankYaw(-5.66f, 2f));
            Assert.Equal(14.32f, FlightRules.BankYaw(5f, 20f), 2);
            // A rudder input of 2 counts as 1, giving 60. With 100 of bank yaw, the sum is held at
            // 120.
            Assert.Equal(120f, FlightRules.CombinedYaw(100f, 1f, 60f));
            Assert.Equal(60f, FlightRules.CombinedYaw(0f, 2f, 60f));
            // Bank opposes the input, reaching -55 at speed 10 and half of 55 at speed 2.5. The
            // boolean forces it to 0.
            Assert.Equal(-55f, FlightRules.Bank(1f, 10f, false, 55f));
            Assert.Equal(27.5f, FlightRules.Bank(-1f, 2.5f, false, 55f), 4);
            Assert.Equal(0f, FlightRules.Bank(1f, 10f, true, 55f));
        }

        [Fact]
        public void DriveFlagsRoundTripAndTheAirbrakeNeverReverses()
        {
            // Reverse is bit 1 and airbrake bit 2, so both together encode 3. Fractions, values
            // above 3, negatives and NaN are rejected.
            Assert.Equal(3, FlightRules.DriveFlags(true, true));
            Assert.True(FlightRules.ReverseHeld(1f) && FlightRules.AirbrakeHeld(2f));
            Assert.False(FlightRules.ReverseHeld(2f) || FlightRules.AirbrakeHeld(1f));
            foreach (var bad in new[] { 1.5f, 4f, -1f, float.NaN }) Assert.False(FlightRules.ValidDriveFlags(bad));
            // The airbrake opposes motion at its strength of 8 but never more than the speed can
            // absorb in one step: 0.1 / 0.02 = 5. Strength 0 gives nothing.
            Assert.Equal(-8f, FlightRules.AirbrakeAcceleration(10f, 8f, 0.02f));
            Assert.Equal(-5f, FlightRules.AirbrakeAcceleration(0.1f, 8f, 0.02f), 4);
            Assert.Equal(8f, FlightRules.AirbrakeAcceleration(-10f, 8f, 0.02f));
            Assert.Equal(0f, FlightRules.AirbrakeAcceleration(10f, 0f, 0.02f));
        }

        [Fact]
        public void SeatsAndCommandsNeedTheRightActorSenderDistanceAndFreshness()
        {
            // The distance limit is 3.5. The seat must be empty or already held by the actor, the
            // actor must not hold the other seat, the fourth and fifth arguments must match, the
            // actor must be non-zero, and the distance must be a number.
            Assert.True(FlightRules.SeatAllowed(5, 0, 0, 1, 1, 3.5f, true));
            Assert.True(FlightRules.SeatAllowed(5, 5, 0, 1, 1, 1f, true));
            Assert.False(FlightRules.SeatAllowed(5, 0, 0, 1, 1, 3.6f, true));
            Assert.False(FlightRules.SeatAllowed(5, 6, 0, 1, 1, 1f, true));
            Assert.False(FlightRules.SeatAllowed(5, 0, 5, 1, 1, 1f, true));
            Assert.False(FlightRules.SeatAllowed(5, 0, 0, 2, 1, 1f, true));
            Assert.False(FlightRules.SeatAllowed(0, 0, 0, 1, 1, 1f, true));
            Assert.False(FlightRules.SeatAllowed(5, 0, 0, 1, 1, float.NaN, true));
            // Commands need the actor to be the occupant, the fourth and fifth arguments to match,
            // a distance up to 12 and the final flag set.
            Assert.True(FlightRules.CommandAllowed(5, 5, 1, 1, 12f, true));
            Assert.False(FlightRules.CommandAllowed(5, 5, 1, 1, 12.1f, true));
            Assert.False(FlightRules.CommandAllowed(5, 6, 1, 1, 1f, true));
            Assert.False(FlightRules.CommandAllowed(5, 5, 1, 1, 1f, false));
            // Freshness allows an age of 1 s but not 1.3 s, and refuses stamps in the future or at
            // 0.
            Assert.True(FlightRules.Fresh(10f, 9f));
            Assert.False(FlightRules.Fresh(10f, 8.7f));
            Assert.False(FlightRules.Fresh(10f, 10.5f));
            Assert.False(FlightRules.Fresh(10f, 0f));
        }

        [Fact]
        public void SurfaceRulesDecideReverseDismountParkingZoomAndBlockedButtons()
        {
            // Each ReverseSelection case flips a single argument from the first true case, which
            // shows which conditions allow it.
            Assert.True(FlightRules.ReverseSelection(false, true, true, false));
            Assert.False(FlightRules.ReverseSelection(true, true, true, false));
            Assert.True(FlightRules.ReverseSelection(true, false, true, false));
            Assert.False(FlightRules.ReverseSelection(true, false, false, false));
            Assert.False(FlightRules.ReverseSelection(true, false, true, true));
            // Dismounting needs the first flag true and the second false, and a speed below 1.
            Assert.True(FlightRules.CanDismount(true, false, 0.5f));
            Assert.False(FlightRules.CanDismount(false, false, 0.5f));
            Assert.False(FlightRules.CanDismount(true, true, 0f));
            Assert.False(FlightRules.CanDismount(true, false, 1f));
            // Parking allows the three measurements at 0.3, 0.2 and 0.3, but not 0.35 in the first
            // of them. Either of the two flags tested also blocks it.
            Assert.True(FlightRules.ParkEligible(true, false, false, false, 0.3f, 0.2f, 0.3f));
            Assert.False(FlightRules.ParkEligible(true, false, false, false, 0.35f, 0f, 0f));
            Assert.False(FlightRules.ParkEligible(true, true, false, false, 0f, 0f, 0f));
            Assert.False(FlightRules.ParkEligible(true, false, false, true, 0f, 0f, 0f));
            // Each scroll unit changes zoom by 10 in the opposite direction, within 5 to 20. NaN
            // resets to 8.
            Assert.Equal(7f, FlightRules.OrbitZoom(8f, 0.1f), 4);
            Assert.Equal(20f, FlightRules.OrbitZoom(8f, -2f));
            Assert.Equal(5f, FlightRules.OrbitZoom(8f, 1f));
            Assert.Equal(8f, FlightRules.OrbitZoom(float.NaN, 0f));
            // Only the listed native actions are blocked, and only while the flag is set: JoyUse
            // is, Jump never is.
            Assert.True(FlightRules.BlockNativeAction("JoyUse", true));
            Assert.False(FlightRules.BlockNativeAction("Use", false));
            Assert.False(FlightRules.BlockNativeAction("Jump", true));
        }
    }
}
