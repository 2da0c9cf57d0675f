using UnityEngine;

namespace TordaVik;

/// <summary>
/// The front axle's steering: its wheels and the pieces parented to them swing toward what pulls
/// them, the draft animal ahead of a wagon or the link ahead of a trailer.  Nothing happens on a
/// dedicated server.
/// </summary>
public class FrontSteer : MonoBehaviour
{
    /// <summary>
    /// The steering pivots made when the wheels were cut out.
    /// </summary>
    private SteerPivot[] _pivots = null!;

    /// <summary>
    /// The wagon or the trailer this steers for.
    /// </summary>
    private VarcisWagon _wagon = null!;
    private VarcisTrailer _trailer = null!;

    /// <summary>
    /// The angle now, eased.
    /// </summary>
    private float _angle;

    /// <summary>
    /// Finds the pivots, and the wagon or trailer the steering belongs to.
    /// </summary>
    private void Awake()
    {
        _pivots = GetComponentsInChildren<SteerPivot>(true);
        _wagon = GetComponent<VarcisWagon>();
        _trailer = GetComponent<VarcisTrailer>();
        // Without pivots there is nothing to turn, so the per-frame work is switched off.
        if (_pivots.Length == 0) enabled = false;
    }

    /// <summary>
    /// Turns the front axle toward what pulls it.
    /// </summary>
    private void LateUpdate()
    {
        // A dedicated server draws nothing, so the angle is not worked out there.
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
        float angle = 0f;
        WagonDrive.WheelGeo g = WagonDrive.WheelGeo.Current;
        // This uses the measured front axle depth, so the steering turns about the line the model
        // actually has.
        Vector3 front = transform.TransformPoint(new Vector3(0f, 0f, g.FrontZ));
        Vector3? target = null;
        if (_wagon != null)
        {
            DraftLox lox = _wagon.FindLox();
            // A draft animal more than 12 m from the axle leaves the axle straight.
            if (lox != null && Vector3.Distance(lox.transform.position, front) < 12f)
                target = lox.transform.position;
        }
        else if (_trailer != null && _trailer.Ahead(out Transform link, out float depth))
            // The link ahead, at the depth it gives.
            target = link.TransformPoint(new Vector3(0f, 0f, depth));
        if (target.HasValue)
        {
            Vector3 dir = target.Value - front; dir.y = 0f;
            // The model's front is its -z, so the angle is taken from the backward axis.
            Vector3 then = -transform.forward; then.y = 0f;
            // Both vectors must be over 0.1 m long, or the signed angle of a near-zero vector
            // would jump about.
            if (dir.sqrMagnitude > 0.01f && then.sqrMagnitude > 0.01f)
                angle = Mathf.Clamp(Vector3.SignedAngle(then, dir, Vector3.up) * Cfg.SteerGain.Value, -45f, 45f);
        }
        // Eased at 120°/s, about 2° a frame at 60 fps. MoveTowardsAngle takes the short way across
        // ±180.
        _angle = Mathf.MoveTowardsAngle(_angle, angle, 120f * Time.deltaTime);
        foreach (SteerPivot p in _pivots)
            if (p != null)
                p.transform.localRotation = Quaternion.AngleAxis(_angle, p.Axis);
    }
}
