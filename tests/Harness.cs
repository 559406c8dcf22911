// Drives the stand-in world the way the host and a player do: the plug-in is loaded once per run
// by the loader, each test enters a fresh world and steps frames.
using System.Collections.Generic;
using System.Linq;
using BeastRoads;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    static Harness() => Chainloader.Load("Beastkeeper", "BeastRoads");

    public static Player Me => Player.m_localPlayer;

    public static Player Enter(long world = 1, long playerId = 1001)
    {
        Plugin.Enabled.Value = true;
        Plugin.DetailedLog.Value = false;
        Engine.Errors.Clear();
        Player p = World.Enter(world, playerId);
        Engine.Step();
        return p;
    }

    public static void Run(float seconds) => Engine.Run(seconds);

    public static Vector3 At(float x, float z) => new Vector3(x, World.GroundHeight, z);

    public static List<string> Said => MessageHud.instance.m_messages.Select(m => m.text).ToList();
    public static string LastSaid => Said.LastOrDefault();

    /// <summary>A road sign built at a place, facing +z, named through its sign text.</summary>
    public static RoadSign Sign(Vector3 at, string name, float yaw = 0)
    {
        GameObject go = World.Spawn(Signs.PrefabName, at, Quaternion.Euler(0, yaw, 0));
        if (name != null) go.GetComponent<Sign>().SetText(name);
        return go.GetComponent<RoadSign>();
    }

    /// <summary>A creature of a kind, tamed and named in its ZDO.</summary>
    public static Character Tamed(string prefab, Vector3 at, string name, bool tamed = true)
    {
        Character c = World.Spawn(prefab, at, Quaternion.identity).GetComponent<Character>();
        ZDO z = c.GetComponent<ZNetView>().GetZDO();
        z.Set(ZDOVars.s_tamed, tamed);
        z.Set(ZDOVars.s_tamedName, name);
        return c;
    }

    public static void NoErrors() => Assert.Empty(Engine.Errors);
}
