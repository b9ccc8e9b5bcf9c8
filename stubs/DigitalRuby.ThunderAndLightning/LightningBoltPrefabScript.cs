// Stand-in for Thunder and Lightning (DigitalRuby.ThunderAndLightning): a bolt between a source and a destination object.
using UnityEngine;

namespace DigitalRuby.ThunderAndLightning
{
    public class LightningBoltPrefabScript : MonoBehaviour
    {
        [SerializeField] private GameObject source;
        [SerializeField] private GameObject destination;

        public GameObject Source { get => source; set => source = value; }

        public GameObject Destination { get => destination; set => destination = value; }
    }
}
