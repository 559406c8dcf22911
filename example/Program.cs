// The start: the host's part and no more. The loader loads Beastkeeper and the plug-in, the game
// enters a world, and the frame loop runs for a few seconds of game time.
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.Load("Beastkeeper", "BeastRoads");
World.Enter();
Engine.Run(5f);
World.Exit();
return Engine.Errors.Count == 0 ? 0 : 1;
