/*
 * Carries one integer, Threshold, on a GameObject and has no behaviour.
 */
namespace StationMap
{
    using UnityEngine;

    public sealed class PursuerMarker : MonoBehaviour
    {
        public int Threshold;
    }
}
