// The host's part: starts the stand-in game, loads the plugin as BepInEx does, and runs frames until
// Application.Quit or a fixed stretch of game time.
using UnityEngine;

StandInGame.Start();
StandInGame.LoadPlugin<ValsaFen.Plugin>();
return StandIn.RunUntilQuit(120f) ?? 0;
