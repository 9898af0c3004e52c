/*
 * Screens damage RPCs on pieces carrying a GyroController: null hit data is dropped, undefined
 * hits pass only with an attacker, enemy, player, turret and catapult hits pass, and other types
 * are discarded.
 */
using HarmonyLib;
using UnityEngine;

namespace CoreGyro;

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
static class GyroDamageFilter
{
    static bool Prefix(WearNTear __instance, HitData __1)
    {
        if (!__instance.GetComponent<GyroController>()) return true;
        if (__1 == null) return false;
        return __1.m_hitType switch
        {
            HitData.HitType.Undefined => __1.HaveAttacker(),
            HitData.HitType.EnemyHit or HitData.HitType.PlayerHit => true,
            HitData.HitType.Turret or HitData.HitType.Catapult => true,
            _ => false
        };
    }
}
