/*
 * Checks the console commands that tune how the wagon and a passenger trailer look: a debug report
 * with a shader swap, the canvas cover shape and the bench placement. A last test splits a model's
 * mesh into wheel parts. The canopy and bench tests follow one pattern. A command changes the live
 * objects and logs a config line, that line is written with set, and auto drops the live change. A
 * new Host over the same config directory must then show the stored values again.
 */
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using TordaVik.Example;
using UnityEngine;
using Xunit;

public class LooksTests
{
    /// <summary>The wagon at (5, 32, 5) and a passenger trailer linked behind it, the player beside them.</summary>
    static Host WithPassengerTrailer(params string[] lines) => WagonTests.WithWagon(new[] { "walk 5 32 30", "place LV_PassengerTrailer 5 32 30",
        "frames 100" }.Concat(lines).ToArray());

    /// <summary>
    /// Measured from the renderer's world-space bounds along x.
    /// </summary>
    static float CanvasWidth(Host host) => host.Nearest<Renderer>("canvas").bounds.size.x;

    [Fact]
    public void VarcisWagonDebugDescribesTheNearestWagonAndSwapsItsShader()
    {
        var host = WithPassengerTrailer("varcis_wagondebug", "varcis_wagondebug Standard");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_wagondebug: nearest wagon 25.0 m away at (5, 32, 5)"));
        Assert.Equal("Standard", host.Nearest<Renderer>("canvas").sharedMaterial.shader.name);
        host.Quit();
    }

    [Fact]
    public void VarcisCanopyReshapesTheCoverAndItsConfigLineSurvivesARestart()
    {
        var host = WithPassengerTrailer("varcis_canopy 3 5 0.5 2.2", "varcis_canopy 1 2");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_canopy: need four numbers"));
        // This is the width after the accepted 3 5 0.5 2.2 shape; the refused "1 2" line must not
        // have changed it.
        float narrow = CanvasWidth(host);
        host.Run("set Canvas cover shape 3.0 5.0 0.5 2.2");
        // auto drops the command's live shape, so the cover widens, while the config line written
        // just before stays for the restart.
        host.Run("varcis_canopy auto");
        Assert.True(CanvasWidth(host) > narrow);
        // Read before Quit so the new Host loads the same config file.
        var settings = BaseUnityPlugin.ConfigDirectory;
        host.Quit();
        host = WagonTests.WithWagon(new Host(settings));
        Assert.Equal(narrow, CanvasWidth(host), 0.01f);
        host.Quit();
    }

    [Fact]
    public void VarcisBenchesMovesTheBenchesAndItsConfigLineSurvivesARestart()
    {
        var host = WithPassengerTrailer("varcis_benches 0.8 2.1 0 1", "varcis_benches 1 2");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_benches: need four or five numbers"));
        // The command prints its values as a config line and fills the missing fifth number with
        // 0.
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("Passenger bench placement = 0.8 2.1 0.0 1.0 0"));
        host.Run("set Passenger bench placement 0.8 2.1 0.0 1.0 0");
        host.Run("varcis_benches auto");
        var settings = BaseUnityPlugin.ConfigDirectory;
        host.Quit();
        // A plain Host with no wagon setup; the bench report reads the stored placement and prints
        // it with two decimals.
        host = new Host(settings);
        host.Run("varcis_benches");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_benches: now side 0.80 m, height 2.10 m, along 0.00 m"));
        host.Quit();
    }

    [Fact]
    public void CuttingOutTheWheelsOfAModelOnOneAxleKeepsItsAxleBeam()
    {
        var host = new Host();
        var root = new GameObject("cart");
        var visual = new GameObject("visual");
        visual.transform.SetParent(root.transform, false);
        var points = new System.Collections.Generic.List<Vector3>();
        var triangles = new System.Collections.Generic.List<int>();
        // A body, two wheels on one axle and the beam between them.
        foreach (var (center, size) in new[] { (new Vector3(0, 2, 0), new Vector3(3, 2, 6)), (new Vector3(-1.4f, 0.6f, 0), new Vector3(0.2f, 1.2f, 1.2f)),
            (new Vector3(1.4f, 0.6f, 0), new Vector3(0.2f, 1.2f, 1.2f)), (new Vector3(0, 0.6f, 0), new Vector3(2.6f, 0.2f, 0.2f)) })
        {
            int first = points.Count;
            // Bit 0 of corner picks the x sign, bit 1 the y sign and bit 2 the z sign; corner 5
            // (binary 101) is center plus size/2 scaled by (1, -1, 1).
            for (int corner = 0; corner < 8; corner++) points.Add(center + Vector3.Scale(size / 2, new Vector3((corner & 1) * 2 - 1, (corner >> 1 & 1) * 2 - 1, (corner >> 2) * 2 - 1)));
            // A strip through the eight corners holds the box together.
            for (int corner = 0; corner < 6; corner++) triangles.AddRange(new[] { first + corner, first + corner + 1, first + corner + 2 });
        }
        visual.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = points.ToArray(), triangles = triangles.ToArray() };
        visual.AddComponent<MeshRenderer>();
        TordaVik.WheelSplit.Split(root, "visual");
        // Four boxes of six triangles give 72 indices; the split pieces, inactive ones included,
        // must add up to the same count, so no triangle, the beam's included, goes missing.
        Assert.Equal(triangles.Count, root.GetComponentsInChildren<MeshFilter>(true).Sum(m => m.sharedMesh.triangles.Length));
        host.Quit();
    }
}
