/*
 * Starts a host and checks that every patch set applied without errors, that a sync is received,
 * and that a setting adds or removes the soil piece in the hammer's build table.
 */
using System.Linq;
using BepInEx.Logging;
using TordaVik.Example;
using Xunit;

public class StartTests
{
    [Fact]
    public void HostStartsEveryPatchSetAndSyncAndSettingsRebuildTheHammer()
    {
        // Cleared first so lines from earlier tests can't satisfy or break the checks.
        ManualLogSource.Lines.Clear();
        var host = new Host();
        Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("not applied") || l.Contains("[Error"));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("draft lox camera: applied"));

        // The table is read once; the later checks see this same object change.
        var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        host.Run("sync");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("server settings received"));
        Assert.Contains(table.m_pieces, p => p.name == "LV_VarcisSoil");
        host.Run("set Varcis Soil false");
        Assert.DoesNotContain(table.m_pieces, p => p.name == "LV_VarcisSoil");
        host.Quit();
    }
}
