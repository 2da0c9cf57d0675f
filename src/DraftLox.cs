using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TordaVik;

// A Lox that pulls a wagon. Its ZDO carries the wagon's serial; it is held at the hitch while
// nobody rides it, and its rider drives it (and backs it up) through the saddle.
public class DraftLox : MonoBehaviour
{
    /// <summary>
    /// Every live DraftLox adds itself here in Awake and removes itself in OnDestroy. The patches
    /// check Count so they can skip the GetComponent lookup while no draft Lox exists.
    /// </summary>
    internal static readonly List<DraftLox> All = new();
    private ZNetView _view; internal Character Character; internal Tameable Tame; internal Sadle Saddle;
    private float _next; private bool _ignoredWagonCollisions;

    internal bool HaveHitch; internal Vector3 HitchPos; internal Quaternion HitchRot;
    private void Awake()
    { _view = GetComponent<ZNetView>(); Character = GetComponent<Character>(); Tame = GetComponent<Tameable>();
      // Prefers the Tameable's saddle. Without a Tameable it searches the children, inactive ones
      // included.
      Saddle = Tame != null ? Tame.m_saddle : GetComponentInChildren<Sadle>(true);
      ApplySpeed();
      // SetSaddle is private and reached by reflection. If it is not found, _setSaddle is null and
      // nothing happens, and any exception it throws is swallowed.
      if (Tame != null) { try { _setSaddle?.Invoke(Tame, new object[] { true }); } catch { } }
      All.Add(this); }
    private void OnDestroy() { All.Remove(this); }

    // Speed from the dial, less the pulling load; again whenever the dial changes.
    internal void ApplySpeed()
    {
        if (Character == null) return;
        // The load is a percent clamped to 0–80, so speed never drops below a fifth of the dial.
        // Example: dial 10 with load 30 gives speed and run 7, walk 3.5.
        float load = Cfg.Driving.Value ? Mathf.Clamp(Cfg.PullLoad.Value, 0f, 80f) / 100f : 0f;
        float kmh = Mathf.Clamp(Cfg.LoxSpeed.Value, 1f, 12f) * (1 - load);
        Character.m_walkSpeed = kmh * 0.5f; Character.m_speed = kmh; Character.m_runSpeed = kmh;
        Character.m_canSwim = false;
        float turn = Mathf.Clamp(Cfg.LoxTurnSpeed.Value, 20f, 360f);
        Character.m_turnSpeed = turn; Character.m_runTurnSpeed = turn * 0.8f;
    }

    ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;
    /// <summary>
    /// 0 means the ZDO has no wagon link or the view is not valid.
    /// </summary>
    internal int Serial => Zdo?.GetInt("lv_loxserial", 0) ?? 0;
    internal VarcisWagon Wagon => VarcisWagon.ForSerial(Serial);
    internal ZDOID Uid => Zdo?.m_uid ?? ZDOID.None;

    /// <summary>
    /// Orders first by UserID, then by ID.
    /// </summary>
    internal static bool Before(DraftLox a, DraftLox b)
    { var (ua, ub) = (a.Uid, b.Uid); return ua.UserID == ub.UserID ? ua.ID < ub.ID : ua.UserID < ub.UserID; }

    internal bool Ridden => Saddle != null && Saddle.HaveValidUser();
    private static readonly MethodInfo _setSaddle = AccessTools.Method(typeof(Tameable), "SetSaddle", new[] { typeof(bool) });

    // The saddle's private speed setting; backing up only applies while it is at its first step.
    private static readonly FieldInfo _speedF = AccessTools.Field(typeof(Sadle), "m_speed");
    // True while the local player rides this Lox and holds Backward (key or stick),
    // no chat, console, inventory or menu open.
    internal bool ReverseHeld()
    {
        var me = Player.m_localPlayer;
        // Only the local player, and only while their doodad controller is this Lox's saddle.
        if (me == null || Saddle == null || me.GetDoodadController() != Saddle) return false;
        if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible()) return false;
        bool back = ZInput.GetButton("Backward") || ZInput.GetJoyLeftStickY() > 0.5f;
        if (!back) return false;
        // If the field is not found, this reads as step 0, so backing up is allowed at any step.
        int speed = _speedF != null ? System.Convert.ToInt32(_speedF.GetValue(Saddle)) : 0;
        return speed == 0;
    }

    internal bool IsOwnedHere { get => _view != null && _view.IsValid() && _view.IsOwner(); }

    // Keeps it in place horizontally, leaving the height alone.
    internal void HoldAt(Vector3 pos)
    {
        var rb = GetComponent<Rigidbody>();
        if (rb != null && !rb.isKinematic)
        {
            // Only the horizontal velocity is zeroed, so the Lox still falls and settles. A
            // kinematic body or a missing Rigidbody is moved through the transform instead.
            var v = rb.linearVelocity; v.x = 0; v.z = 0; rb.linearVelocity = v;
            rb.position = new Vector3(pos.x, rb.position.y, pos.z);
        }
        else transform.position = new Vector3(pos.x, transform.position.y, pos.z);
    }

    /// <summary>
    /// Starts at -10 so ReversingHere is false before any reverse input.
    /// </summary>
    internal float ReverseAt = -10f;
    private static readonly int ReverseKey = "lv_reversing".GetStableHashCode();

    // Backing up on this machine: the reverse key was handled within the last quarter second.
    internal bool ReversingHere => Time.time - ReverseAt < 0.25f;
    // The owner writes the reversing state into the ZDO; everyone else reads it from there.
    internal bool Reversing
    {
        get
        {
            var zdo = Zdo; if (zdo == null) return false;
            // The owner publishes the state only by reading this property. It writes only on
            // change, so a read does not re-set the ZDO every frame.
            if (_view.IsOwner()) { bool back = ReversingHere; if (zdo.GetBool(ReverseKey, false) != back) zdo.Set(ReverseKey, back); return back; }
            return zdo.GetBool(ReverseKey, false);
        }
    }

    private Animator _anim; private bool _revOn; private int _revHash; private float _revT;

    // Plays the current animator state backwards while reversing.
    private void AnimateReverse()
    {
        if (!Reversing) { _revOn = false; return; }
        if (_anim == null) _anim = GetComponentInChildren<Animator>();
        if (_anim == null || !_anim.isActiveAndEnabled) return;
        if (_anim.IsInTransition(0)) { _revOn = false; return; }   // do not fight a cross-fade
        var info = _anim.GetCurrentAnimatorStateInfo(0);
        // Starts from the animator's own time when reversing begins or the state changes, so the
        // pose does not jump.
        if (!_revOn || info.fullPathHash != _revHash) { _revOn = true; _revHash = info.fullPathHash; _revT = info.normalizedTime; }
        // Rewinds one clip length per clip length of time, so a 2 s clip rewinds fully in 2 s.
        // Clips shorter than 0.2 s are treated as 0.2 s.
        _revT -= Time.deltaTime / Mathf.Max(0.2f, info.length);
        // Wraps below 0 back to the end, so the clip loops backwards.
        _revT = Mathf.Repeat(_revT, 1f);
        _anim.Play(_revHash, 0, _revT);
    }

    private static readonly List<VarcisTrailer> _cars = new();
    private float _nextTrample;

    private void LateUpdate()
    {
        // The reverse animation runs on every machine. Everything after this line runs only for
        // the local rider.
        if (_view != null && _view.IsValid()) AnimateReverse();
        var me = Player.m_localPlayer;
        if (me == null || Saddle == null || _view == null || !_view.IsValid()) return;
        if (me.GetDoodadController() != Saddle) return;
        // The rider owns the Lox, its wagon and the trailers linked to it.
        if (!_view.IsOwner()) _view.ClaimOwnership();
        var wagon = Wagon;
        var wv = wagon != null ? wagon.GetComponent<ZNetView>() : null;
        if (wv != null && wv.IsValid() && !wv.IsOwner()) wv.ClaimOwnership();
        if (wagon != null && Systems.Caravan)
        {
            // _cars is static and shared by every Lox. A missing wagon ZDO gives lv_pid 0.
            VarcisTrailer.LinkedTo(wagon.ZdoPublic?.GetInt("lv_pid", 0) ?? 0, _cars);
            foreach (var v in _cars)
                if (v.View != null && v.View.IsValid() && !v.View.IsOwner()) v.View.ClaimOwnership();
        }
        // Tramples at most five times a second.
        if (Time.time >= _nextTrample) { _nextTrample = Time.time + 0.2f; Trampler.Run(this, wagon); }
    }

    internal static bool Is(Component c) => c != null && c.GetComponent<DraftLox>() != null;


    private float _wagonMissingSince = -1f;

    private void Update()
    {
        // The rest runs at most once a second per Lox.
        var zdo = Zdo; if (zdo == null || Time.time < _next) return;
        _next = Time.time + 1f;

        // The owner sets the flag once, and the RPC shows the saddle on every peer.
        if (_view.IsOwner() && !zdo.GetBool(ZDOVars.s_haveSaddleHash, false))
        { zdo.Set(ZDOVars.s_haveSaddleHash, true); _view.InvokeRPC(ZNetView.Everybody, "SetSaddle", true); }

        var wagon = Wagon;
        if (wagon == null)
        {
            // The wagon may just not be loaded yet: wait ten seconds before removing the Lox.
            if (_wagonMissingSince < 0) { _wagonMissingSince = Time.time; return; }
            // Only the owner destroys it, so peers do not each try to remove it. Serial 0 is
            // reported as an unlinked Lox.
            if (Time.time - _wagonMissingSince > 10f && _view.IsOwner())
            { Plugin.Diag("draft lox at " + K.V(transform.position) + (Serial == 0 ? " is from an older build (no wagon link)" : " has no wagon any more") + "; removed"); ZNetScene.instance.Destroy(gameObject); }
            return;
        }
        // Reset so that a later loss of the wagon starts a fresh ten seconds.
        _wagonMissingSince = -1f;

        var go = wagon.gameObject;

        // Exactly one Lox per wagon: any other one is removed.
        var keeper = wagon.FindLox();
        // Only the owner of the extra Lox removes it. The one kept is whichever FindLox returns.
        if (keeper != null && keeper != this && _view.IsOwner())
        { Plugin.Diag("draft lox " + zdo.m_uid + " is a duplicate for '" + wagon.WagonName + "'; removed"); ZNetScene.instance.Destroy(gameObject); return; }

        // Done once per Lox. Colliders added later to either side are not covered.
        if (!_ignoredWagonCollisions) { _ignoredWagonCollisions = true; IgnoreCollisions(go); }

        wagon.HitchPose(out var hp, out var hr);
        HitchPos = hp; HitchRot = hr; HaveHitch = true;
        InShaftsNow = wagon.InShafts(transform.position, transform.forward);
        // Unridden and owned here: put it back if it is far from the shafts or has not got back within 12 s.
        if (!Ridden && _view.IsOwner())
        {
            var off = transform.position - hp; off.y = 0;
            // Being inside the shafts or within 1.5 m of the hitch counts as home and resets the
            // timer.
            if (!InShaftsNow && off.magnitude > 1.5f)
            {
                if (_awayFrom < 0) { _awayFrom = Time.time; _wanderSince = off.magnitude; }
                bool stuck = Time.time - _awayFrom > 12f;
                // Beyond 40 m it is put back at once. Example: 20 m away for 13 s is put back as
                // stuck.
                if (off.magnitude > 40f || stuck)
                { Plugin.Diag("draft lox " + zdo.m_uid + " was " + off.magnitude.ToString("0.0") + " m from its shafts" + (stuck ? " and not getting closer" : "") + "; put back"); SnapTo(hp, hr); }
            }
            else _awayFrom = -1f;
        }
    }

    /// <summary>
    /// Starts true so the AI patch does not walk it home before the first Update has checked.
    /// </summary>
    internal bool InShaftsNow = true;

    // The Lox and its wagon do not collide with each other.
    internal void IgnoreCollisions(GameObject wagon)
    {
        var mine = GetComponentsInChildren<Collider>(true); var theirs = wagon.GetComponentsInChildren<Collider>(true);
        foreach (var a in mine) foreach (var b in theirs)
                if (a != null && b != null) Physics.IgnoreCollision(a, b, true);
    }

    private float _awayFrom = -1f;
    private float _wanderSince = -1f;

    // Moves it to the given pose and stops it; never while ridden.
    internal void SnapTo(Vector3 pos, Quaternion rot)
    {
        if (_view == null || !_view.IsValid() || Ridden) return;
        if (!_view.IsOwner()) _view.ClaimOwnership();
        var rb = GetComponent<Rigidbody>();
        transform.SetPositionAndRotation(pos, rot);
        if (rb != null) { rb.position = pos; rb.rotation = rot; if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; } }
        // Restarts the 12 s away count.
        _awayFrom = -1f;
    }
}
