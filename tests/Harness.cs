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

    static long s_player = 1000, s_world = 100;

    /// <summary>Enters a new world with a new character, unless they are named.</summary>
    public static Player Enter(long world = 0, long playerId = 0)
    {
        if (world == 0) world = ++s_world;
        if (playerId == 0) playerId = ++s_player;
        Plugin.Enabled.Value = true;
        Plugin.DetailedLog.Value = false;
        Engine.Errors.Clear();
        Roads.Cancel(null);
        Player p = World.Enter(world, playerId);
        Engine.Step();
        return p;
    }

    public static void Run(float seconds) => Engine.Run(seconds);

    public static Vector3 At(float x, float z) => new Vector3(x, World.GroundHeight, z);

    /// <summary>Paves the terrain in a circle (blue in its paint mask).</summary>
    public static void Pave(Vector3 at, float radius) => Heightmap.FindHeightmap(at).Paint(at, radius, new Color(0, 0, 1, 1));

    public static List<string> Said => MessageHud.instance.m_messages.Where(m => m.type == MessageHud.MessageType.Center).Select(m => m.text).ToList();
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

    /// <summary>What the player sees in the windows and HUD lines drawn in the last frame.</summary>
    public static List<string> Shown => GUI.Drawn.ToList();

    /// <summary>The player clicks a button by its text and a frame passes.</summary>
    public static void Click(string button)
    {
        GUI.Click(button);
        Engine.Step();
    }

    /// <summary>The player rides the animal and its cart along by a step, then a quarter second passes.</summary>
    public static void Ride(Character beast, Component cart, Vector3 step)
    {
        beast.transform.position += step;
        cart.transform.position += step;
        Me.transform.position = beast.transform.position + Vector3.up;
        Run(0.25f);
    }

    public static void NoErrors() => Assert.Empty(Engine.Errors);
}
