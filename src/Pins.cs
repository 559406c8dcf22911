/*
 * Keeps one minimap pin for each sign in `Store.Signs`, keyed by sign id. `Update` runs at most
 * every 3 seconds, and `Refresh` makes the next call run at once. Each pass removes pins whose
 * sign is gone, renamed or moved, then adds pins for signs that have none. Pins are created by
 * calling the minimap's `AddPin` through reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BeastRoads;

/// <summary>
/// Every road sign's place on the minimap, recognizable by its own pin type.
/// </summary>
internal static class Pins
{
    const Minimap.PinType Type = Minimap.PinType.Icon3;
    static readonly MethodInfo AddPinM = AccessTools.Method(typeof(Minimap), "AddPin");
    static readonly Dictionary<long, Minimap.PinData> _pins = new Dictionary<long, Minimap.PinData>();
    static Minimap _map;
    static float _next;

    public static void Refresh() => _next = 0f;

    public static void Update()
    {
        Minimap m = Minimap.instance;
        // A new minimap instance means the stored pins belong to the old one, so the map is
        // cleared without calling `RemovePin`.
        if (m != _map) { _pins.Clear(); _map = m; }
        if (m == null || Player.m_localPlayer == null) return;
        if (Time.time < _next) return;
        _next = Time.time + 3f;

        Dictionary<long, SignInfo> signs = Store.Signs();
        // Iterates over a copy of the keys because entries are removed from `_pins` inside the
        // loop.
        foreach (long id in new List<long>(_pins.Keys))
        {
            Minimap.PinData p = _pins[id];
            // Gone, renamed, or moved: the right pin is added below from its own record.
            if (!signs.TryGetValue(id, out SignInfo s) || p.m_name != s.Name || Vector3.Distance(p.m_pos, s.Pos) > 0.5f)
            {
                m.RemovePin(p);
                _pins.Remove(id);
            }
        }
        foreach (SignInfo s in signs.Values)
        {
            if (_pins.ContainsKey(s.Id)) continue;
            Minimap.PinData pin = AddPin(m, s.Pos, s.Name);
            // When `AddPin` fails, no id is stored, so that sign is tried again on the next pass.
            if (pin != null) _pins[s.Id] = pin;
        }
    }

    static Minimap.PinData AddPin(Minimap m, Vector3 pos, string name)
    {
        if (AddPinM == null) return null;
        // Fills arguments by position: position, pin type and name go first. Any later bool gets
        // false, any long gets 0, other value types get their default and reference types get
        // null. This works whatever extra parameters the method has, as long as the first three
        // match.
        ParameterInfo[] pars = AddPinM.GetParameters();
        object[] args = new object[pars.Length];
        for (int i = 0; i < pars.Length; i++)
        {
            if (i == 0) args[i] = pos;
            else if (i == 1) args[i] = Type;
            else if (i == 2) args[i] = name;
            else if (pars[i].ParameterType == typeof(bool)) args[i] = false;
            else if (pars[i].ParameterType == typeof(long)) args[i] = 0L;
            else args[i] = pars[i].ParameterType.IsValueType ? System.Activator.CreateInstance(pars[i].ParameterType) : null;
        }
        // `as` yields null when the return value isn't pin data, which `Update` treats as a failed
        // add.
        return AddPinM.Invoke(m, args) as Minimap.PinData;
    }
}
