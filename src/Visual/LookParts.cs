using System.Collections.Generic;
using UnityEngine;

namespace BearRiding.Visual
{
    /// <summary>
    /// Holds extra visual objects. Their renderers are joined into the LOD
    /// group under a given root, so they fade together with it. They are
    /// taken out again and destroyed together with this component.
    /// </summary>
    internal sealed class LookParts : MonoBehaviour
    {
        LODGroup _lod;

        public void Add(GameObject go) { _parts.Add(go); }

        public void JoinLod(Transform root)
        {
            // Only the first LODGroup found under the root is used; renderers are joined to that
            // one alone.
            _lod = root.GetComponentInChildren<LODGroup>();
            if (_lod == null) return;                        // no LOD: nothing to hook
            var mine = new List<Renderer>();
            foreach (var go in _parts)
                if (go != null) mine.AddRange(go.GetComponentsInChildren<Renderer>(true));
            SetLod(mine, true);
        }

        /// <summary>
        /// Every level is rebuilt with our renderers removed first, so joining twice adds no
        /// duplicates. With add set, they are appended to every level and so show at all distances.
        /// </summary>
        void SetLod(List<Renderer> mine, bool add)
        {
            if (_lod == null) return;
            var levels = _lod.GetLODs();
            for (int i = 0; i < levels.Length; i++)
            {
                var list = new List<Renderer>();
                foreach (var x in levels[i].renderers)
                    if (x != null && !mine.Contains(x)) list.Add(x);
                if (add) list.AddRange(mine);
                levels[i].renderers = list.ToArray();
            }
            _lod.SetLODs(levels);
        }

        /// <summary>Strips any per-renderer property blocks.</summary>
        public void ClearTints()
        {
            foreach (var go in _parts)
                if (go != null)
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                        r.SetPropertyBlock(null);
        }

        void OnDestroy()
        {
            // The renderers are taken out of the LOD group before the objects are destroyed, so
            // the group keeps no references to destroyed renderers.
            if (_lod != null)
            {
                var mine = new List<Renderer>();
                foreach (var go in _parts)
                    if (go != null) mine.AddRange(go.GetComponentsInChildren<Renderer>(true));
                SetLod(mine, false);
            }
            foreach (var go in _parts)
                if (go != null) Object.Destroy(go);
            _parts.Clear();
        }

        readonly List<GameObject> _parts = new List<GameObject>();
    }
}
