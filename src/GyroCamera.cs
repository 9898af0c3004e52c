/*
 * Takes over the main camera's position and rotation while the local player sits in a GyroSeat on
 * a valid vehicle and free-fly is off, and hands control back to the game otherwise. On first
 * takeover it records the camera's m_distance so Release can restore it, and seeds the orbit
 * distance from config or 8. Each frame it orbits a focus point behind the vehicle by the player's
 * eye rotation, shortens the arm against blocking colliders, lifts it above water and sets the
 * near clip plane.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreGyro;

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
static class GyroCamera
{
    static readonly FieldInfo DistanceField = AccessTools.Field(typeof(GameCamera), "m_distance");
    static readonly RaycastHit[] Hits = new RaycastHit[64];
    static readonly Collider[] WaterHits = new Collider[16];
    static GameCamera savedCamera;
    static float savedDistance;
    static float orbitDistance;

    internal static void Release()
    {
        if (savedCamera && DistanceField != null) DistanceField.SetValue(savedCamera, savedDistance);
        savedCamera = null;
    }

    static bool Prefix(GameCamera __instance, float __0, ref Vector3 __1, ref Quaternion __2,
        ref float ___m_distance, ref bool ___m_waterClipping, Camera ___m_camera)
    {
        // Only the main camera is redirected; other GameCamera instances keep the original method.
        if (__instance != GameCamera.instance) return true;
        var player = Player.m_localPlayer;
        if (!player || player.GetDoodadController() is not GyroSeat seat || !seat || !seat.Vehicle ||
            !seat.Vehicle.Valid || GameCamera.InFreeFly())
        {
            Release(); return true;
        }
        if (savedCamera != __instance)
        {
            Release();
            savedCamera = __instance;
            savedDistance = ___m_distance;
            orbitDistance = GyroPlugin.Instance
                ? GyroPlugin.Instance.CameraDistance.Value : 8f;
        }
        bool menu = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() ||
                    (Chat.instance && Chat.instance.HasFocus()) || Minimap.IsOpen() ||
                    StoreGui.IsVisible() || Hud.IsPieceSelectionVisible() || Hud.InRadial();
        // Scroll zoom is ignored while any menu, chat, map or build UI has focus.
        if (!menu) orbitDistance = FlightRules.OrbitZoom(orbitDistance, ZInput.GetMouseScrollWheel());

        var gyro = seat.Vehicle;
        var forward = Vector3.ProjectOnPlane(gyro.transform.forward, Vector3.up).normalized;
        var focus = gyro.transform.position + Vector3.up * 1.6f - forward * 0.4f;
        var orbit = player.m_eye.rotation;
        // The offset is orbitDistance back along the view plus one up; looking level at distance 8
        // it is (0,1,-8) relative to the view, about 8.06 long.
        var wanted = focus - orbit * Vector3.forward * orbitDistance + Vector3.up - focus;
        var range = wanted.magnitude;
        var direction = wanted / Mathf.Max(0.001f, range);
        var hits = Physics.SphereCastNonAlloc(focus, 0.25f, direction, Hits, range,
            __instance.m_blockCameraMask.value, QueryTriggerInteraction.Ignore);
        var allowed = range;
        for (var i = 0; i < hits; i++)
        {
            var collider = Hits[i].collider;
            if (!collider || collider.transform.IsChildOf(gyro.transform) ||
                collider.GetComponentInParent<Character>()) continue;
            // Hits on the vehicle's own parts or on characters are skipped; a hit at 3.0 caps the
            // arm at 2.85, and it never drops below 0.4.
            allowed = Mathf.Min(allowed, Mathf.Max(0.4f, Hits[i].distance - 0.15f));
        }
        var position = focus + direction * allowed;
        var surface = -10000f;
        var water = LayerMask.GetMask("WaterVolume");
        var found = Physics.OverlapSphereNonAlloc(position, 0.02f, WaterHits, water,
            QueryTriggerInteraction.Collide);
        for (var i = 0; i < found; i++)
        {
            var volume = WaterHits[i].GetComponent<WaterVolume>();
            if (volume && volume.GetLiquidType() == LiquidType.Water)
                surface = Mathf.Max(surface, volume.GetWaterSurface(position, 1f));
        }
        // Surface stays at -10000 when no water volume is found, so the clamp then has no effect.
        var minimum = surface + Mathf.Max(0.25f, __instance.m_minWaterDistance);
        ___m_waterClipping = position.y < minimum;
        if (___m_waterClipping) position.y = minimum;
        __1 = position;
        __2 = Quaternion.LookRotation(focus - position, Vector3.up);
        // Near clip scales with arm length: 2.85 gives 0.71 of the way from min to max, and 4 or
        // more gives max.
        if (___m_camera)
            ___m_camera.nearClipPlane = Mathf.Lerp(__instance.m_nearClipPlaneMin,
                __instance.m_nearClipPlaneMax, Mathf.Clamp01(allowed / 4f));
        // Returning false skips the original camera placement.
        return false;
    }
}
