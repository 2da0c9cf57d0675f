/*
 * CanvasGlow owns warm point lights made through Add and, at most twice a second, sets every one
 * to a brightness taken from the sun and the interior-light setting. ExitDoor is the leave prompt:
 * on a tap by the local player it asks VarcisClient to exit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TordaVik;

public class CanvasGlow : MonoBehaviour
{
    internal static readonly Color Warm = new Color(1f, 0.92f, 0.78f);
    private readonly List<Light> _lights = new List<Light>();
    private float _next;

    /// <summary>
    /// Each light starts at zero intensity and only lights up on a throttled Update; since _next
    /// starts at zero, the first Update already sets it.
    /// </summary>
    internal void Add(Transform parent, Vector3 localPos, float range)
    {
        GameObject go = new GameObject("canvas_light");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        Light li = go.AddComponent<Light>();
        li.type = LightType.Point;
        li.range = range;
        li.color = Warm;
        li.shadows = LightShadows.None;
        li.renderMode = LightRenderMode.ForcePixel;
        li.intensity = 0f;
        _lights.Add(li);
    }

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }
        _next = Time.time + 0.5f;
        // The lights follow the sun: brighter by day, dim when the sun is down.
        float daylight = 0.15f;
        Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        if (sun != null && sun.enabled)
        {
            // Example: a sun intensity of 0.6 gives 0.5, and 1.2 or more gives 1. Without a sun,
            // or with it disabled, the fallback 0.15 holds.
            daylight = Mathf.Clamp01(sun.intensity / 1.2f);
        }
        float target = daylight * Cfg.InteriorLightStrength.Value;
        foreach (Light li in _lights)
        {
            // Skips lights whose objects have been destroyed.
            if (li != null)
            {
                li.intensity = target;
            }
        }
    }
}

public class ExitDoor : MonoBehaviour, Interactable, Hoverable
{
    public string GetHoverText()
    {
        return Localization.instance.Localize("Exit varcis\n[<color=yellow><b>$KEY_Use</b></color>] Leave");
    }

    public string GetHoverName() => "Exit";
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (user is not Player player || player != Player.m_localPlayer)
        {
            return false;
        }
        VarcisClient.RequestExit(false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
