// The start: does the host's part and no more. Sets the config folder, loads the plug-in as the
// loader does, starts a run, gives the first local player a HUD whose scoreboard is held open,
// advances frames, ends the run and closes. What it prints is the plug-in's log.
using System;
using System.IO;
using CommandQueueRemastered;
using StandIn;

BepInEx.Logging.Logger.MessageLogged += Console.WriteLine;
Host.Start(Path.Combine(Path.GetTempPath(), "commandqueue-example", "config"));
Host.LoadPlugin<RemasteredPlugin>();
Host.StartRun();
var player = Host.AddLocalPlayer();
Host.HoldScoreboard(player, true);
Host.Frames(10);
Host.EndRun();
Host.Shutdown();
