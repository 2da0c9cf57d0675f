/*
 * Registers the mod's console commands through Terminal.ConsoleCommand the first time
 * InitTerminalPostfix runs. Some commands only forward the raw argument array to another class.
 * The canopy, intake and bench commands rejoin their arguments, accept either "auto" or numbers,
 * apply the shape live and print a config line to copy. The admin caravan commands check the world
 * state and send routed RPCs to VarcisClient.Server. The only shared state is the _done flag,
 * which keeps the commands from being registered twice.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TordaVik.Patches
{
    internal static class CommandPatches
    {
        /// <summary>
        /// Set before any command is built and never reset, so registration runs at most once for
        /// the life of the process.
        /// </summary>
        private static bool _done;

        public static void InitTerminalPostfix()
        {
            // The ConsoleCommand objects are never stored, so building one must be what registers
            // it; running again would register every command a second time.
            if (_done)
                return;
            _done = true;

            // The delegate ignores its arguments, so anything typed after the command name has no
            // effect.
            new Terminal.ConsoleCommand("varcis_list", "TordaVik (admin): list every pocket with its wagon",
                delegate (Terminal.ConsoleEventArgs args) { VarcisClient.RequestList(); });

            new Terminal.ConsoleCommand("varcis_exit", "TordaVik: emergency return from a varcis interior",
                delegate (Terminal.ConsoleEventArgs args) { VarcisClient.RequestExit(fromCommand: true); });

            // Passes the whole Args array, so index 0 is the command name itself and any shader
            // name typed after it is at index 1.
            new Terminal.ConsoleCommand("varcis_wagondebug", "TordaVik: varcis_wagondebug [shader] — why the nearest wagon does or doesn't draw; optionally try another shader live",
                delegate (Terminal.ConsoleEventArgs args) { WagonDebug.Run(args.Args); });

            new Terminal.ConsoleCommand("varcis_canopy", "TordaVik: varcis_canopy [width length centreZ baseHeight | auto] — reshape the wagon's canvas cover live and print the config line",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // Args[0] is the command name, so a length of 1 means no parameters: print the
                    // current shape, the auto shape and usage without changing anything.
                    if (args.Args.Length == 1)
                    {
                        VarcisClient.Print("varcis_canopy: now " + WagonCanopy.Describe(WagonCanopy.Current)
                            + "\n  auto would be " + WagonCanopy.Describe(WagonCanopy.AutoShape)
                            + "\n  usage: varcis_canopy <width> <length> <centreZ> <baseHeight>, or varcis_canopy auto");
                        return;
                    }

                    // Rejoins everything after the command name with single spaces so TryParse
                    // gets one string, e.g. "varcis_canopy 3 5.5 -1.6 1.6" gives "3 5.5 -1.6 1.6".
                    var rest = string.Join(" ", args.Args, 1, args.Args.Length - 1);
                    WagonCanopy.Shape shape;
                    // "auto" matches in any letter case and with surrounding spaces, and any other
                    // text goes to TryParse.
                    if (rest.Trim().ToLowerInvariant() == "auto")
                        shape = WagonCanopy.AutoShape;
                    else if (!WagonCanopy.TryParse(rest, out shape))
                    {
                        VarcisClient.Print("varcis_canopy: need four numbers: width length centreZ baseHeight (e.g. varcis_canopy 3 5.5 -1.6 1.6)");
                        return;
                    }

                    WagonCanopy.ApplyEverywhere(shape);
                    // Each value is formatted with "0.0#" in the invariant culture, so the printed
                    // config line always uses a dot and one or two decimals whatever the game's
                    // locale: 3 prints as "3.0" and 5.5 as "5.5".
                    VarcisClient.Print("varcis_canopy: applied " + WagonCanopy.Describe(shape)
                        + "\n  to keep it, set [1 - Wagon] Canvas cover shape = "
                        + shape.Width.ToString("0.0#", CultureInfo.InvariantCulture) + " " + shape.Length.ToString("0.0#", CultureInfo.InvariantCulture) + " "
                        + shape.CenterZ.ToString("0.0#", CultureInfo.InvariantCulture) + " " + shape.BaseY.ToString("0.0#", CultureInfo.InvariantCulture));
                });

            new Terminal.ConsoleCommand("varcis_intake", "TordaVik: varcis_intake [side height along scale [turn] | auto] — move and size the intake boxes live (the left one mirrors) and print the config line",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (args.Args.Length == 1)
                    {
                        // Intake.Line supplies the text for the config entry, and Describe
                        // supplies the readable form shown beside it.
                        VarcisClient.Print("varcis_intake: now " + Intake.Describe(Intake.CurrentShape) + " = " + Intake.Line(Intake.CurrentShape)
                            + "\n  auto would be " + Intake.Describe(Intake.AutoShape) + " = " + Intake.Line(Intake.AutoShape)
                            + "\n  usage: varcis_intake <side> <height> <along> <scale> [turn], or varcis_intake auto");
                        return;
                    }

                    // The argument handling is the same as in varcis_canopy: rejoin everything
                    // after the command name, then check for "auto".
                    var rest = string.Join(" ", args.Args, 1, args.Args.Length - 1);
                    Intake.BoxShape shape;
                    if (rest.Trim().ToLowerInvariant() == "auto")
                        shape = Intake.AutoShape;
                    else if (!Intake.TryParse(rest, out shape))
                    {
                        VarcisClient.Print("varcis_intake: need four or five numbers: side height along scale [turn] (e.g. varcis_intake 0.55 0.45 0 1)");
                        return;
                    }

                    Intake.ApplyEverywhere(shape);
                    VarcisClient.Print("varcis_intake: applied " + Intake.Describe(shape)
                        + "\n  to keep it, set [13 - Intake] Intake box placement = " + Intake.Line(shape));
                });

            new Terminal.ConsoleCommand("varcis_benches", "TordaVik: varcis_benches [side height along scale [turn] | auto] — move and size the passenger trailer's benches live (the other side mirrors) and print the config line",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (args.Args.Length == 1)
                    {
                        VarcisClient.Print("varcis_benches: now " + Benches.Describe(Benches.Current) + " = " + Benches.Line(Benches.Current)
                            + "\n  auto would be " + Benches.Describe(Benches.AutoShape) + " = " + Benches.Line(Benches.AutoShape)
                            + "\n  usage: varcis_benches <side> <height> <along> <scale> [turn], or varcis_benches auto");
                        return;
                    }

                    var rest = string.Join(" ", args.Args, 1, args.Args.Length - 1);
                    Benches.Shape shape;
                    if (rest.Trim().ToLowerInvariant() == "auto")
                        shape = Benches.AutoShape;
                    else
                    {
                        // Bench parameters take the same side/height/along/scale/[turn] form as
                        // intake boxes, so the intake parser is reused and its fields are copied
                        // one by one into a Benches.Shape.
                        Intake.BoxShape same;
                        if (Intake.TryParse(rest, out same))
                            shape = new Benches.Shape { X = same.X, Y = same.Y, Z = same.Z, Scale = same.Scale, Yaw = same.Yaw };
                        else
                        {
                            VarcisClient.Print("varcis_benches: need four or five numbers: side height along scale [turn] (e.g. varcis_benches 0.8 2.1 0 1)");
                            return;
                        }
                    }

                    Benches.ApplyEverywhere(shape);
                    VarcisClient.Print("varcis_benches: applied " + Benches.Describe(shape)
                        + "\n  to keep it, set [10 - Caravan] Passenger bench placement = " + Benches.Line(shape));
                });

            // Receives the full Args array, command name included, so with no id typed the array
            // has length 1.
            new Terminal.ConsoleCommand("varcis_repairinfo", "TordaVik (admin): varcis_repairinfo [Varcis id] — the repair stations inside a Varcis (without an id: the nearest linked repair trailer's)",
                delegate (Terminal.ConsoleEventArgs args) { RepairTrailer.InfoCommand(args.Args); });

            // All parsing, including the "auto" case, is done by RepairDeco.Command on the raw
            // array.
            new Terminal.ConsoleCommand("varcis_repairdeco", "TordaVik: varcis_repairdeco [part side height along [scale] [turn] | auto] — move and size the repair trailer's stations live and print the config line",
                delegate (Terminal.ConsoleEventArgs args) { RepairDeco.Command(args.Args); });

            new Terminal.ConsoleCommand("varcis_goto", "TordaVik (admin): varcis_goto <id> — enter any pocket (e.g. one whose wagon is gone)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // Needs an integer in Args[1]; any further arguments are ignored. int.TryParse
                    // reads it in the current culture.
                    if (args.Args.Length < 2 || !int.TryParse(args.Args[1], out var id))
                    {
                        VarcisClient.Print("usage: varcis_goto <pocket id> (see varcis_list)");
                        return;
                    }

                    VarcisClient.RequestGoto(id);
                });

            new Terminal.ConsoleCommand("caravan_list", "TordaVik (admin): every caravan — set up, packed in a crate (and where the crate is) or orphaned",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // A routed RPC needs a connection to a world. This command only sends the
                    // request with no payload and prints nothing locally once the request is sent.
                    if (ZRoutedRpc.instance == null)
                    {
                        VarcisClient.Print("caravan_list: not connected to a world.");
                        return;
                    }

                    ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, Packing.RpcCaravanListReq);
                });

            new Terminal.ConsoleCommand("caravan_recover", "TordaVik (admin): caravan_recover <id> — set up a fresh varcis (with a trailer for each room) for that caravan in front of you",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (args.Args.Length < 2 || !int.TryParse(args.Args[1], out var id))
                    {
                        VarcisClient.Print("usage: caravan_recover <caravan id> (see caravan_list)");
                        return;
                    }

                    var me = Player.m_localPlayer;
                    if (me == null || ZRoutedRpc.instance == null)
                    {
                        VarcisClient.Print("caravan_recover: not in a world.");
                        return;
                    }
                    // Refuses to run while the player's position lies inside the pocket band.
                    if (K.InPocketBand(me.transform.position))
                    {
                        VarcisClient.Print("caravan_recover: step outside first; a caravan can't be set up inside a Varcis.");
                        return;
                    }

                    // Clamps the trailer count to at least 1, so a zero or negative config value
                    // still asks for one trailer.
                    var trailers = Mathf.Max(1, Cfg.MaxTrailers.Value);
                    List<(Vector3, Quaternion)> boxes;
                    string refusal;
                    // A failed layout does not stop the command: the refusal text is printed as a
                    // warning and the returned boxes are still sent.
                    if (!Packing.Layout(me, trailers, out boxes, out refusal))
                        VarcisClient.Print("caravan_recover: warning — " + refusal + " (setting it up anyway)");

                    // The payload starts with two position/rotation pairs, then the count of the
                    // remaining pairs, then those pairs. Four boxes, for example, write pairs 0
                    // and 1, then 2, then pairs 2 and 3. The reader has to consume the fields in
                    // exactly this order.
                    var pkg = new ZPackage();
                    pkg.Write(boxes[0].Item1);
                    pkg.Write(boxes[0].Item2);
                    pkg.Write(boxes[1].Item1);
                    pkg.Write(boxes[1].Item2);
                    pkg.Write(boxes.Count - 2);
                    for (int i = 2; i < boxes.Count; i++)
                    {
                        pkg.Write(boxes[i].Item1);
                        pkg.Write(boxes[i].Item2);
                    }

                    // Sends the caravan id and the packed layout together; the id is the one
                    // parsed at the start of this command.
                    ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, Packing.RpcRecoverReq, id, pkg);
                });
        }
    }
}
