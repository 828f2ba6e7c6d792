namespace StationMap
{
    using UnityEngine;

    public static class MassStep
    {
        /// <summary>
        /// The Mass height one frame later: up by speed × dt, down by the pumped advance, never
        /// below floor.
        /// </summary>
        public static float Next(float height, float speed, float dt, float advance, float floor)
        {
            return Mathf.Max(floor, height + speed * dt - advance);
        }
    }
}
