using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace TordaVik.Patches;

/// <summary>
/// The game hooks: the prefabs are registered with the scene, the hammer with the object database,
/// and the RPCs when the game starts.
/// </summary>
internal static class Core
{
    /// <summary>
    /// As a prefix, the prefabs are in place before the scene's own Awake reads its list.
    /// </summary>
    public static void ZNetSceneAwakePrefix(ZNetScene __instance) => Prefabs.RegisterPrefabs(__instance);

    public static void ZNetSceneAwakePostfix() => Prefabs.RegisterHammer(ObjectDB.instance);

    public static void ObjectDBPostfix(ObjectDB __instance) => Prefabs.RegisterHammer(__instance);

    public static void GameStartPostfix() => VarcisClient.RegisterRpcs();
}

/// <summary>
/// Game internals the mod cannot reach on its own: the placement ghost, its status, and the ray under the
/// cursor.  Each is found once by name, and the callers fall back to what they had if a future build of the
/// game takes one away.
/// </summary>
internal static class Access
{
    /// <summary>
    /// The ghost of what is being placed, kept in a private field.
    /// </summary>
    private static System.Reflection.FieldInfo? _ghost;

    /// <summary>
    /// The placement status field, and the method that makes the ghost draw as valid or invalid.  They go
    /// together, so they are read and written as one.
    /// </summary>
    private static System.Reflection.FieldInfo? _status;
    private static System.Reflection.MethodInfo? _setValid;

    /// <summary>
    /// Player's own ray onto the world and the pieces under the cursor.
    /// </summary>
    private static System.Reflection.MethodInfo? _rayTest;

    /// <summary>
    /// This build's placement ghost, or null.
    /// </summary>
    internal static GameObject Ghost(Player p)
    {
        // A missing field leaves the cache null, so the lookup is tried again on every call.
        if (_ghost == null) _ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        return _ghost?.GetValue(p) as GameObject;
    }

    internal static int Status(Player p)
    {
        if (_status == null) _status = AccessTools.Field(typeof(Player), "m_placementStatus");
        // The field is an enum, so Convert reads it as an int. It gives 0 when the field is
        // missing.
        return _status == null ? 0 : Convert.ToInt32(_status.GetValue(p));
    }

    /// <summary>
    /// Says the ghost cannot be placed where the cursor is, so it draws as it does when it cannot.
    /// </summary>
    internal static void SetInvalid(Player p)
    {
        if (_status == null) _status = AccessTools.Field(typeof(Player), "m_placementStatus");
        if (_setValid == null) _setValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        if (_status == null) return;
        // SetValue needs the value boxed as the field's own enum type, not as an int.
        _status.SetValue(p, Enum.ToObject(_status.FieldType, 1));
        _setValid?.Invoke(p, [false]);
    }

    /// <summary>
    /// Player's ray onto the world and the pieces: the point under the cursor and the collider there.  The
    /// collider is found by casting down through the point on the game's piece layers; failing that, the
    /// first collider of the piece the ray test reported is used.
    /// </summary>
    internal static bool PieceRay(Player p, out Vector3 point, out Collider? hitCollider)
    {
        point = Vector3.zero; hitCollider = null;
        if (_rayTest == null) _rayTest = AccessTools.Method(typeof(Player), "PieceRayTest");
        if (_rayTest == null) return false;
        // The arguments are built to fit whatever signature this build has. Bools are false and
        // the rest null, and out values are read back from the array after the call.
        var pars = _rayTest.GetParameters();
        var args = new object[pars.Length];
        for (int i = 0; i < pars.Length; i++) if (pars[i].ParameterType == typeof(bool)) args[i] = false;
        if (!(bool)_rayTest.Invoke(p, args)) return false;
        // The first parameter is taken to be the hit point.
        point = (Vector3)args[0];
        // A short cast down through the point finds the collider the cursor rests on.
        var hit = Physics.Raycast(point + Vector3.up * 0.3f, Vector3.down, out RaycastHit rayHit, 0.6f, LayerMask.GetMask("piece", "piece_nonsolid"))
            ? rayHit.collider : null;
        if (hit != null)
            hitCollider = hit;
        else if (args.Length > 2 && args[2] is Piece piece && piece != null)
            hitCollider = piece.GetComponentInChildren<Collider>();
        return true;
    }
}
