// Stand-in for the game's creatures and entities: the Mass, the Dead Face, the Remains, roaches and props.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameEntity : MonoBehaviour
{
    public bool active = true;
    public bool canSave = true;
    public bool diesInMass = true;
}

public sealed class CL_Prop : GameEntity { }

public sealed class DEN_Roach : GameEntity { }

// The Mass: rises by speed times multiplier while active, shakes the camera close by and kills a player below it.
public sealed class DEN_DeathFloor : MonoBehaviour
{
    public static DEN_DeathFloor instance;

    public GameObject visualRoot;
    public Renderer deathFloorRenderer;
    public float offsetScale = 40f;
    public float closeScreenShake = 0.4f;
    public float roarShake = 1f;
    bool active;
    float speed = 1f;
    float speedMult = 1f;

    void Awake() => instance = this;

    public bool IsActive() => active;
    public void SetActive(bool value) => active = value;
    public float GetCurrentSpeed() => speed;
    public float GetCurrentSpeedMult() => speedMult;
    public void SetSpeed(float value) => speed = value;
    public void SetSpeedMultiplier(float value) => speedMult = value;

    void Update()
    {
        if (!active) return;
        transform.position += Vector3.up * speed * speedMult * Time.deltaTime;
        ENT_Player player = ENT_Player.playerObject;
        if (player == null || player.IsDead()) return;
        float above = player.transform.position.y - transform.position.y;
        if (above < 0f) player.Kill("the Mass");
        else if (above < 12f) player.GetComponentInChildren<CL_CameraControl>(true)?.ShakeCamera(closeScreenShake);
    }
}

public sealed class DEN_Face : GameEntity
{
    public float baseVelocityMult = 1f;
    public float aggression = 0.5f;
    public float aggressionIncreaseRate = 0.001f;
    Transform target;
    bool hunting;

    public void SetTarget(Transform t) => target = t;

    // Every face in the world starts hunting.
    public static void StartHunt()
    {
        foreach (DEN_Face face in Resources.FindObjectsOfTypeAll<DEN_Face>())
            if (!face.gameObject.IsAsset) face.hunting = true;
        Host.Print("[DEN_Face] The hunt begins.");
    }

    void Update()
    {
        if (!active || target == null) return;
        aggression += aggressionIncreaseRate * Time.deltaTime;
        float speed = 4f * baseVelocityMult * aggression * (hunting ? 2f : 1f);
        transform.position = Vector3.MoveTowards(transform.position, target.position, speed * Time.deltaTime);
    }
}

// The Remains walk toward the player and kill after standing close for proximityKillTime seconds.
public sealed class DEN_Remains_Active : GameEntity
{
    public float moveSpeed = 1.2f;
    public float moveSpeedRand = 0.3f;
    public float randomWalkMult = 1f;
    public float scanDistance = 30f;
    public int scanCount = 8;
    public int scanLayerMask = ~0;
    public float proximityRadius = 5f;
    public float proximityHazardBuildRate = 1f;
    public float proximityKillTime = 3f;
    float hazard;

    void Update()
    {
        ENT_Player player = ENT_Player.playerObject;
        if (!active || player == null || player.IsDead()) return;
        Vector3 target = player.transform.position;
        transform.position = Vector3.MoveTowards(transform.position, target, (moveSpeed + moveSpeedRand * UnityEngine.Random.value) * Time.deltaTime);
        bool close = Vector3.Distance(transform.position, target) < proximityRadius;
        hazard = close ? hazard + proximityHazardBuildRate * Time.deltaTime : 0f;
        if (close && proximityKillTime > 0f && hazard >= proximityKillTime) player.Kill("the Remains");
    }
}

public sealed class UT_AudioClipHandler : MonoBehaviour
{
    public List<AudioGroup> groups = new List<AudioGroup>();

    [Serializable]
    public class AudioGroup
    {
        public List<AudioSet> audioSets = new List<AudioSet>();
    }

    [Serializable]
    public class AudioSet
    {
        public List<AudioClip> clips = new List<AudioClip>();
    }
}
