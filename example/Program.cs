// The start: the game's and BepInEx's part, then typed lines from stdin until quit.


var host = new TordaVik.Example.Host();
System.Console.WriteLine("TordaVik example host: console commands, player actions (help), frames N, set <key> <value>, sync, quit");
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (!host.Run(line)) break;
}
host.Quit();
