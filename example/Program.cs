// The start: the game's and BepInEx's part, then typed lines from stdin until quit.


var host = new TordaVik.Example.Host();
System.Console.WriteLine("TordaVik example host: console commands; walk x y z, where [name], give <item> [n], place <piece> x y z, use <name> [alt] [crouch], hover <name>, text <words>, remove <name>, drop <item> x y z, items, useitem <item>, teleport x y z, buy <item>, cover [piece], put <item> n <container>, contents <container>, hold <key> N, wear <item> <durability>, dismount, spawn <prefab> x y z, camera, pin x y z [name], pins; frames N, set <key> <value>, sync, restart, quit");
string line;
while ((line = System.Console.ReadLine()) != null)
{
    // The game closes and starts again with the same settings file.
    if (line.Trim() == "restart") { var settings = BepInEx.BaseUnityPlugin.ConfigDirectory; host.Quit(); host = new TordaVik.Example.Host(settings); continue; }
    if (!host.Run(line)) break;
}
host.Quit();
