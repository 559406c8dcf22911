// Stand-in for the Beastkeeper plug-in, the parts Beast Roads reaches by name: the leash (who holds
// a tamed animal on their rope), the lasso in hand, the rope's material and the tie.
using UnityEngine;

namespace Beastkeeper
{
    public static class Keys
    {
        public static readonly int Leash = "Beastkeeper_leash".GetStableHashCode();
        public static readonly int Tie = "Beastkeeper_tie".GetStableHashCode();

        internal static ZDO Zdo(Character c)
        {
            ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
            return v != null && v.IsValid() ? v.GetZDO() : null;
        }

        /// <summary>The animal's ZDO, taken over to be written.</summary>
        internal static ZDO Own(Character c)
        {
            ZDO z = Zdo(c);
            if (z != null) c.GetComponent<ZNetView>().ClaimOwnership();
            return z;
        }
    }

    public static class Leash
    {
        /// <summary>Takes the animal off whoever's rope it is on.</summary>
        public static void Release(Character c, bool quiet) => Keys.Own(c)?.Set(Keys.Leash, 0L);

        /// <summary>Puts a tamed animal on the player's rope.</summary>
        public static void CatchTamed(Character c, Player p)
        {
            if (c.IsTamed()) Keys.Own(c)?.Set(Keys.Leash, p.GetPlayerID());
        }
    }

    public class Lasso
    {
        public static Lasso Set = new Lasso();

        /// <summary>How many lassos the player has in hand.</summary>
        public int Equipped(Player p)
        {
            int n = 0;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name.StartsWith("Beastkeeper_Lasso")) n++;
            return n;
        }
    }

    public static class Rope
    {
        static Material s_material;
        public static Material Material() => s_material ??= new Material(Shader.Find("Beastkeeper/Rope"));
    }

    public static class Tie
    {
        /// <summary>Ties the animals on the player's rope where the tie is, taking them off the rope.</summary>
        public static bool Interact(Player user, GameObject tie)
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                ZDO z = c != null && !c.IsPlayer() ? Keys.Zdo(c) : null;
                if (z == null || z.GetLong(Keys.Leash) != user.GetPlayerID()) continue;
                Keys.Own(c);
                z.Set(Keys.Tie, tie.transform.position);
                z.Set(Keys.Leash, 0L);
            }
            return true;
        }
    }
}
