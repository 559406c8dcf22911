/*
 * Keeps a static list of live Delivery components: Awake adds one only if its ZNetView already has
 * a ZDO, and OnDestroy removes it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BeastRoads
{
    // Keeps a list of every live instance whose network view has data.
    internal class Delivery : MonoBehaviour
    {
        internal static readonly List<Delivery> All = new List<Delivery>();
        private ZNetView _nv;
        internal ZNetView View { get { return _nv; } }
        /// <summary>
        /// Null when the view is missing or invalid.
        /// </summary>
        internal ZDO Zdo { get { return _nv != null && _nv.IsValid() ? _nv.GetZDO() : null; } }

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            if (_nv != null && _nv.GetZDO() != null) All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }
    }
}
