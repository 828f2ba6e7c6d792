/*
 * Carries one integer, Count, on a GameObject and has no behaviour.
 */
namespace StationMap
{
    using UnityEngine;

    public sealed class RoachMarker : MonoBehaviour
    {
        public int Count;
    }
}
