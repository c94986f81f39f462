// Stand-in for the Seasonality mod, which no registry serves: only the static caches that the
// plugin's deep clean prunes. As in the mod, nothing removes what Unity has destroyed from them.
using System.Collections.Generic;
using UnityEngine;

namespace Seasonality
{
    public static class TextureReplacer
    {
        public static readonly Dictionary<string, Material> m_allMaterials = new Dictionary<string, Material>();
        public static readonly Dictionary<Material, string> m_mats = new Dictionary<Material, string>();
    }

    public class LocationFix : MonoBehaviour
    {
        public static readonly List<LocationFix> m_instances = new List<LocationFix>();

        private void Awake()
        {
            m_instances.Add(this);
        }
    }

    public class VisEquipController : MonoBehaviour
    {
        public static readonly List<VisEquipController> m_instances = new List<VisEquipController>();

        private void Awake()
        {
            m_instances.Add(this);
        }
    }
}
