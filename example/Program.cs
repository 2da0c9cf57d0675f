// The start: the game's and BepInEx's part, then typed lines from stdin until quit.


// "othermods" on the command line loads the other mods' stand-ins as well.
bool otherMods = System.Array.IndexOf(args, "othermods") >= 0;
var host = new TordaVik.Example.Host(null, otherMods);
System.Console.WriteLine("TordaVik example host: console commands; walk x y z, where [name], give <item> [n], place <piece> x y z [alt], use <name> [alt] [crouch], hover <name>, text <words>, remove <name>, drop <item> x y z, items, useitem <item>, teleport x y z, buy <item>, cover [piece], put <item> n <container>, contents <container>, hold <key> N, wear <item> <durability>, dismount, spawn <prefab> x y z, camera, pin x y z [name], pins, call <type> <method> x y z [n...]; frames N, set <key> <value>, sync, restart, quit");
string line;
while ((line = System.Console.ReadLine()) != null)
{
    // The game closes and starts again with the same settings file.
    if (line.Trim() == "restart") { var settings = BepInEx.BaseUnityPlugin.ConfigDirectory; host.Quit(); host = new TordaVik.Example.Host(settings, otherMods); continue; }
    if (!host.Run(line)) break;
}
host.Quit();
