using UnityEngine;

namespace BeastRoads
{
    /// <summary>A road sign, as far as this player knows it.</summary>
    internal class SignInfo
    {
        internal long Id;
        internal Vector3 Pos;
        internal string Name;
    }

    /// <summary>
    /// A stretch of stone road between two road signs, recorded while an animal walked it.
    /// </summary>
    internal class Road
    {
        internal long A;
        internal long B;
        internal float Length;

        /// <summary>
        /// Any id other than A returns A's partner B, so callers must pass one of the two ends.
        /// </summary>
        internal long Other(long id) => id == A ? B : A;
    }

    /// <summary>An animal the player knows by name, even when it isn't near them.</summary>
    internal class BeastRec
    {
        internal long Id;
        internal long Sign;
        internal long ArriveMs;
        internal string SignName;
        internal string Name;
        internal string Prefab;
    }
}
