/*
 * Each LateUpdate, while its DEN_Face is active, the player is alive and the game is unpaused,
 * this targets the player, caps aggression and lifts the face above a floor. Beyond the leash it
 * teleports the face behind the camera and starts a hunt; otherwise it starts hunts periodically
 * within 95 units. nextHuntNudgeTime spaces hunts: 3 seconds after Awake, then 12 after a teleport
 * or 16 after a nudge.
 */
namespace StationMap
{
    using UnityEngine;

    public sealed class TrackFaceController : MonoBehaviour
    {
        // Generous leash: far travel triggers teleport near player, does not despawn
        public float MaxLeashDistance = 175f;
        public float ReleashDistance = 68f;
        public float MinFlightY = 17.5f;
        public float MaxAggression = 1.15f;

        DEN_Face face;
        float nextHuntNudgeTime;

        void Awake()
        {
            face = GetComponent<DEN_Face>();
            nextHuntNudgeTime = Time.time + 3f;
        }

        void LateUpdate()
        {
            if (face == null || !face.active) return;

            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.IsDead()) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;

            // Keep tracked on player and clamp aggression
            face.SetTarget(player.transform);
            if (face.aggression > MaxAggression)
                face.aggression = MaxAggression;

            Vector3 facePos = transform.position;
            Vector3 playerPos = player.transform.position;
            // This is measured before the floor lift below, so the leash and nudge checks use the
            // unlifted position.
            float dist = Vector3.Distance(facePos, playerPos);

            // Floor collision guard: keep flight above deck pipe row
            float safeFaceY = Mathf.Min(MinFlightY, playerPos.y - 4.0f);
            // The floor is the lower of MinFlightY and 4 below the player: player y 25 gives 17.5,
            // and player y 12 gives 8.
            if (facePos.y < safeFaceY)
            {
                transform.position = new Vector3(facePos.x, safeFaceY, facePos.z);
                facePos = transform.position;
            }

            if (dist > MaxLeashDistance && Camera.main != null)
            {
                Vector3 camBackFlat = -Camera.main.transform.forward;
                camBackFlat.y = 0f;
                if (camBackFlat.sqrMagnitude < 0.01f)
                    camBackFlat = Vector3.back;

                camBackFlat.Normalize();
                // Relocate behind player at safe height instead of despawning
                Vector3 nearSpawn = playerPos + camBackFlat * ReleashDistance + Vector3.up * 6.0f;
                // Only this height takes effect: at least MinFlightY + 2, and at least 4 above the
                // player.
                nearSpawn.y = Mathf.Max(MinFlightY + 2.0f, playerPos.y + 4.0f);
                transform.position = nearSpawn;

                DEN_Face.StartHunt();
                nextHuntNudgeTime = Time.time + 12f;
                return;
            }

            // Soft hunt nudge without teleport when in normal play range
            if (Time.time >= nextHuntNudgeTime && dist < 95f)
            {
                nextHuntNudgeTime = Time.time + 16f;
                DEN_Face.StartHunt();
            }
        }
    }
}
