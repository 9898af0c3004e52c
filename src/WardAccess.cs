/*
 * Decides through reflection on PrivateArea whether an actor may act at a position: access is
 * allowed when no enabled ward contains the position, or when any containing ward was created by
 * or permits the actor.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CoreGyro;

internal static class WardAccess
{
    static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
    static readonly FieldInfo Areas = typeof(PrivateArea).GetField("m_allAreas", BindingFlags.Static | BindingFlags.NonPublic);
    static readonly MethodInfo Enabled = typeof(PrivateArea).GetMethod("IsEnabled", Flags);
    static readonly MethodInfo Inside = typeof(PrivateArea).GetMethod("IsInside", Flags);
    static readonly MethodInfo Permitted = typeof(PrivateArea).GetMethod("IsPermitted", Flags);

    internal static bool Allowed(Vector3 position, long actor)
    {
        // Missing reflection members or a thrown exception deny access rather than fall back to
        // the open case.
        if (Areas == null || Enabled == null || Inside == null || Permitted == null) return false;
        bool covered = false;
        try
        {
            foreach (PrivateArea ward in (IEnumerable)Areas.GetValue(null))
                if (ward && (bool)Enabled.Invoke(ward, null) &&
                    (bool)Inside.Invoke(ward, new object[] { position, 0f }))
                {
                    // Covered records that some ward applies, so an actor no containing ward
                    // accepts reaches the final false.
                    covered = true;
                    var piece = ward.GetComponent<Piece>();
                    if ((piece && piece.GetCreator() == actor) ||
                        (bool)Permitted.Invoke(ward, new object[] { actor })) return true;
                }
        }
        catch (System.Exception error)
        {
            GyroPlugin.Error("Ward access validation failed", error);
            return false;
        }
        return !covered;
    }
}
