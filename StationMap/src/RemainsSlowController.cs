/*
 * Keeps the object kinematic and collision-free and moves it itself. Each LateUpdate while its
 * DEN_Remains_Active is active, it zeroes that component's movement, scan and proximity fields and
 * destroys the object once the player dies. Otherwise it backs off when too close, holds still
 * while visible, jumps behind the camera beyond the leash, or creeps toward the player with a
 * sway.
 */
namespace StationMap
{
    using UnityEngine;

    public sealed class RemainsSlowController : MonoBehaviour
    {
        public int WaveThreshold;
        public float SpeedMetersPerSec = 0.35f;
        public float MaxLeashDistance = 150f;
        public float ReleashDistance = 68f;
        public float SightFreezeRange = 55f;
        public float MinStandOffDistance = 8f;
        public float MinDeckY = 16.5f;

        DEN_Remains_Active remains;
        Rigidbody rb;
        Collider[] allColliders;
        /// <summary>
        /// This random offset is picked in Awake so separate instances sway out of step.
        /// </summary>
        float swaySeed;

        void Awake()
        {
            remains = GetComponent<DEN_Remains_Active>();
            rb = GetComponent<Rigidbody>();
            allColliders = GetComponentsInChildren<Collider>(true);
            swaySeed = Random.Range(0f, 100f);
            EnforcePhantomPhysics();
        }

        /// <summary>
        /// Runs in Awake, every FixedUpdate and every LateUpdate, so any re-enabled gravity,
        /// collision or collider, including inactive children's, is switched off again.
        /// </summary>
        void EnforcePhantomPhysics()
        {
            if (rb != null)
            {
                rb.useGravity = false;
                rb.isKinematic = true;
                rb.detectCollisions = false;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            if (allColliders != null)
            {
                for (int i = 0; i < allColliders.Length; i++)
                {
                    if (allColliders[i] != null && allColliders[i].enabled)
                        allColliders[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// The object counts as seen only when a point 0.6 above it is within SightFreezeRange,
        /// more than 0.25 in front of the camera, inside the viewport with a 5% margin, and has a
        /// clear line to the camera.
        /// </summary>
        bool IsActuallySeenByPlayer(ENT_Player player, Vector3 curPos)
        {
            Camera cam = Camera.main;
            if (cam == null) return false;

            Vector3 eyePos = cam.transform.position;
            Vector3 targetPoint = curPos + Vector3.up * 0.6f;
            float dist = Vector3.Distance(eyePos, targetPoint);
            if (dist > SightFreezeRange) return false;

            Vector3 viewport = cam.WorldToViewportPoint(targetPoint);
            if (viewport.z <= 0.25f) return false;
            if (viewport.x < -0.05f || viewport.x > 1.05f || viewport.y < -0.05f || viewport.y > 1.05f) return false;

            // Layers 2 and 22, this object's layer and the player's layer are left out of the line
            // test, so their colliders never block sight, and triggers are ignored.
            int hideMask = (1 << 2) | (1 << 22) | (1 << gameObject.layer) | (1 << player.gameObject.layer);
            return !Physics.Linecast(eyePos, targetPoint, ~hideMask, QueryTriggerInteraction.Ignore);
        }

        void FixedUpdate()
        {
            EnforcePhantomPhysics();
        }

        void LateUpdate()
        {
            if (remains == null || !remains.active) return;
            ENT_Player player = ENT_Player.playerObject;
            if (player == null) return;

            // These are rewritten every frame, so the component's own movement, scanning and
            // proximity values stay zero.
            remains.moveSpeed = 0f;
            remains.moveSpeedRand = 0f;
            remains.randomWalkMult = 0f;
            remains.scanDistance = 0f;
            remains.scanCount = 0;
            remains.scanLayerMask = 0;
            remains.proximityRadius = 0f;
            remains.proximityHazardBuildRate = 0f;
            remains.proximityKillTime = -9999f;

            EnforcePhantomPhysics();

            if (player.IsDead())
            {
                Destroy(gameObject);
                return;
            }

            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)
                return;

            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            Vector3 curPos = transform.position;
            // The target sits 1.15 above the player, and every distance below is measured to it.
            Vector3 targetPos = player.transform.position + Vector3.up * 1.15f;
            float currentDist = Vector3.Distance(curPos, targetPos);

            Vector3 lookDir = targetPos - curPos;
            lookDir.y = 0f;
            if (lookDir.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(lookDir.normalized, Vector3.up);

            // Enforce minimum standoff near player to prevent clipping
            if (currentDist < MinStandOffDistance)
            {
                Vector3 awayDir = curPos - targetPos;
                awayDir.y = 0f;
                if (awayDir.sqrMagnitude < 0.01f)
                    awayDir = Camera.main != null ? -Camera.main.transform.forward : Vector3.back;

                awayDir.y = 0f;
                awayDir.Normalize();

                // With defaults this aims 9 units out, at height max(MinDeckY, player y + 0.8),
                // moving at up to 6 units per second, and the frame ends there.
                Vector3 desiredStandOffPos = targetPos + awayDir * (MinStandOffDistance + 1.0f);
                desiredStandOffPos.y = Mathf.Max(MinDeckY, player.transform.position.y + 0.8f);

                transform.position = Vector3.MoveTowards(curPos, desiredStandOffPos, 6f * dt);
                return;
            }

            bool seen = IsActuallySeenByPlayer(player, curPos);
            if (seen)
            {
                return; // frozen while visible
            }

            // Too far away: relocate behind the player
            if (currentDist > MaxLeashDistance && Camera.main != null)
            {
                Vector3 retreatDir = -Camera.main.transform.forward;
                retreatDir.y = 0f;
                if (retreatDir.sqrMagnitude < 0.01f)
                    retreatDir = Vector3.forward;

                retreatDir.Normalize();
                // The object lands ReleashDistance from the target along the camera's flattened
                // backward direction, at least MinDeckY + 1 high.
                Vector3 retreatPos = targetPos + retreatDir * ReleashDistance;
                retreatPos.y = Mathf.Max(MinDeckY + 1.0f, player.transform.position.y + 1.5f);
                transform.position = retreatPos;
                return;
            }

            // Slow swaying approach while unseen
            Vector3 sway = new Vector3(
                Mathf.Sin(Time.time * 1.4f + swaySeed),
                Mathf.Cos(Time.time * 1.1f + swaySeed) * 0.35f,
                Mathf.Cos(Time.time * 1.3f + swaySeed)
            ) * Mathf.Min(0.8f, currentDist * 0.05f);

            // Sway amplitude is min(0.8, distance × 0.05): 0.5 at 10 units and capped at 0.8 from
            // 16 on, with the vertical part scaled by a further 0.35.
            Vector3 idealTarget = targetPos + sway;
            // At 60 frames per second each step is about 0.006 units, and a step ending inside the
            // standoff is dropped for that frame.
            Vector3 newPos = Vector3.MoveTowards(curPos, idealTarget, SpeedMetersPerSec * dt);

            // Prevent drifting too close
            if (Vector3.Distance(newPos, targetPos) < MinStandOffDistance)
                return;

            // The floor is the lower of MinDeckY and 2.5 below the player: player y 30 gives 16.5,
            // and player y 10 gives 7.5.
            float cabinDeckY = Mathf.Min(MinDeckY, player.transform.position.y - 2.5f);
            if (newPos.y < cabinDeckY)
                newPos.y = cabinDeckY;

            transform.position = newPos;
        }
    }
}
