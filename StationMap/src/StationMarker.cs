/*
 * Holds per-station data: id, row and tower indices, button, renderer, lamp, halos, label and an
 * Activated flag, with no behaviour.
 */
namespace StationMap
{
    using UnityEngine;
    using WKMapLoader;

    public sealed class StationMarker : MonoBehaviour
    {
        public int Id;
        public int RowIndex;
        public int TowerIndex;
        public CL_Button Button;
        public Renderer ButtonRenderer;
        public CL_Lamp BeaconLamp;
        public GameObject[] BeaconHalos;
        public MapLabel Label;
        public bool Activated;
    }
}
