using System.Collections.Generic;
using UnityEngine;

namespace BeastRoads;

/// <summary>
/// A deliverable: the beast that will draw the cart, and the cart itself with whatever it
/// is carrying.
/// </summary>
internal class Parcel
{
    public long To;
    public string ToName = "";
    public long From;
    public string FromName = "";
    public long Arrive;
    public long BeastId;
    public long Owner;

    public int BeastPrefab = -1;
    public byte[] Beast;

    public string Name = "";
    public string Sender = "";
    public string Prefab = "";
    public int CartPrefab = -1;
    public byte[] Cart;
    public Vector3 RelPos = new Vector3(0f, 0f, -4f);
    public Quaternion RelRot = Quaternion.identity;

    /// <summary>
    /// This goes negative once the arrival time has passed.
    /// </summary>
    public float SecondsLeft => (Arrive - Deliveries.NowMs()) / 1000f;

    public void Write(ZPackage p)
    {
        // A leading format number. Read skips it without checking it.
        p.Write(1);
        p.Write(To);
        p.Write(ToName);
        p.Write(From);
        p.Write(FromName);
        p.Write(Arrive);
        p.Write(BeastId);
        p.Write(Owner);
        p.Write(Name);
        p.Write(Sender);
        p.Write(Prefab);
        p.Write(BeastPrefab);
        // A null beast is stored as an empty array, so after Read it comes back empty rather than
        // null.
        p.Write(Beast ?? new byte[0]);
        // This flag tells Read whether the four cart fields follow. Without a cart, Read keeps
        // CartPrefab -1 and the default RelPos and RelRot.
        p.Write(Cart != null);
        if (Cart != null)
        {
            p.Write(CartPrefab);
            p.Write(Cart);
            p.Write(RelPos);
            p.Write(RelRot);
        }
    }

    /// <summary>
    /// Fields must be read in exactly the order Write puts them.
    /// </summary>
    public static Parcel Read(ZPackage p)
    {
        p.ReadInt();
        Parcel c = new Parcel
        {
            To = p.ReadLong(),
            ToName = p.ReadString(),
            From = p.ReadLong(),
            FromName = p.ReadString(),
            Arrive = p.ReadLong(),
            BeastId = p.ReadLong(),
            Owner = p.ReadLong(),
            Name = p.ReadString(),
            Sender = p.ReadString(),
            Prefab = p.ReadString(),
            BeastPrefab = p.ReadInt(),
            Beast = p.ReadByteArray()
        };
        if (p.ReadBool())
        {
            c.CartPrefab = p.ReadInt();
            c.Cart = p.ReadByteArray();
            c.RelPos = p.ReadVector3();
            c.RelRot = p.ReadQuaternion();
        }
        return c;
    }
}

/// <summary>
/// The character's animals on the way, kept as a packed list in the saved data.
/// </summary>
internal static class Parcels
{
    static List<Parcel> _list = new List<Parcel>();
    static Player _for;
    static long _world;

    /// <summary>The animals the character is carrying.</summary>
    public static List<Parcel> All()
    {
        Player p = Player.m_localPlayer;
        if (p == null || ZNet.instance == null) return new List<Parcel>();
        // Reload whenever the local player or the world changes, so a list loaded for another one
        // is never returned or saved.
        if (p != _for || _world != ZNet.instance.GetWorldUID()) Load(p);
        // After a failed read _list is null. Callers then get a new empty list that isn't kept, so
        // changes to it are lost.
        return _list ?? new List<Parcel>();
    }

    static void Load(Player p)
    {
        _for = p;
        _world = ZNet.instance.GetWorldUID();
        _list = new List<Parcel>();
        string raw = Store.Raw("parcels");
        if (string.IsNullOrEmpty(raw)) return;
        try
        {
            ZPackage all = new ZPackage(raw);
            int n = all.ReadInt();
            // The count comes first. Each parcel is packed in its own byte array, so Parcel.Read
            // sees only that parcel's bytes.
            for (int i = 0; i < n; i++) _list.Add(Parcel.Read(new ZPackage(all.ReadByteArray())));
            Plugin.Debug("[parcel] " + _list.Count + " on the way, carried by " + p.GetPlayerName());
        }
        catch (System.Exception e)
        {
            // Failing loud beats silently emptying the list, because the next Save would
            // overwrite the saved parcels with nothing.
            Plugin.Log.LogError("Could not read the animals on the way (kept in the save as they were): " + e.Message);
            _list = null;
        }
    }

    /// <summary>Does nothing while the saved list could not be read.</summary>
    public static void Save()
    {
        if (_list == null) return;
        ZPackage all = new ZPackage();
        all.Write(_list.Count);
        foreach (Parcel c in _list)
        {
            ZPackage b = new ZPackage();
            c.Write(b);
            all.Write(b.GetArray());
        }
        Store.SetRaw("parcels", all.GetBase64());
    }

    public static void Add(Parcel c)
    {
        List<Parcel> all = All();
        // This check comes after All(), because All may have just tried a load and failed.
        if (_list == null)
        {
            Plugin.Log.LogError("The animals on the way could not be read, so " + c.Name + " can't be added.");
            return;
        }
        all.Add(c);
        Save();
    }

    public static void Remove(Parcel c)
    {
        // Removal matches by reference, and the list is saved only when something was actually
        // removed.
        if (All().Remove(c)) Save();
    }

    /// <summary>The parcel carrying a given captured beast, if any.</summary>
    public static Parcel OfBeast(long id)
    {
        // The first match wins.
        foreach (Parcel c in All()) if (c.BeastId == id) return c;
        return null;
    }

    /// <summary>The animals that end at this sign.</summary>
    public static List<Parcel> At(RoadSign s)
    {
        List<Parcel> all = new List<Parcel>();
        if (s == null) return all;
        foreach (Parcel c in All())
        {
            if (c.To == s.Id)
            {
                all.Add(c);
                continue;
            }
            // A destination sign that isn't loaded is matched by its recorded place.
            SignInfo real = RoadSign.Find(c.To) == null ? Store.Sign(c.To) : null;
            if (real != null && Vector3.Distance(real.Pos, s.transform.position) < 30f)
                all.Add(c);
        }
        return all;
    }
}
