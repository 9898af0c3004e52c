/*
 * Suppresses selected game button queries while the local player sits in a GyroSeat: three Harmony
 * prefixes on ZInput button-down, held and up force false for names that
 * FlightRules.BlockNativeAction flags.
 */
using HarmonyLib;
using UnityEngine;

namespace CoreGyro;

internal static class GyroInputBlock
{
    /// <summary>
    /// Starts far in the past so nothing is blocked before the first seat.
    /// </summary>
    static int seatedFrame = -100;

    internal static void MarkSeatFrame()
    {
        seatedFrame = Time.frameCount;
    }

    internal static bool Block(string name)
    {
        var player = Player.m_localPlayer;
        if (player && player.GetDoodadController() is GyroSeat) MarkSeatFrame();
        // Blocking lasts one extra frame after leaving the seat: last seated at frame 500, frame
        // 501 still blocks and 502 passes.
        return Time.frameCount - seatedFrame <= 1 &&
               FlightRules.BlockNativeAction(name, true);
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) })]
static class GyroButtonDown
{
    static bool Prefix(string __0, ref bool __result)
    {
        if (!GyroInputBlock.Block(__0)) return true;
        __result = false; return false;
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) })]
static class GyroButtonHeld
{
    static bool Prefix(string __0, ref bool __result)
    {
        if (!GyroInputBlock.Block(__0)) return true;
        __result = false; return false;
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp), new[] { typeof(string) })]
static class GyroButtonUp
{
    static bool Prefix(string __0, ref bool __result)
    {
        if (!GyroInputBlock.Block(__0)) return true;
        __result = false; return false;
    }
}
