// Stand-in for the game's player: ENT_Player with buffs, inventory and items, and the camera control.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;

    public LayerMask interactMask = 1 << 22;
    public BuffManager curBuffs = new BuffManager();
    // Time spent outside the level bounds; the plug-ins clear it when they widen the bounds.
    float oobCounter;
    bool dead;

    void Awake() => playerObject = this;

    void Update() => curBuffs.Tick(Time.deltaTime);

    public bool IsDead() => dead;

    public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity)
    {
        transform.position = position;
        transform.rotation = rotation;
        oobCounter = 0f;
    }

    public void Buff(BuffContainer buff)
    {
        curBuffs.containers.RemoveAll(c => c.id == buff.id);
        curBuffs.containers.Add(buff);
        Host.Print("[Buff] " + buff.id);
    }

    public void ResetBuff(string id)
    {
        foreach (BuffContainer c in curBuffs.containers.Where(c => c.id == id)) c.buffTime = 1f;
    }

    internal void Kill(string cause)
    {
        if (dead) return;
        dead = true;
        Host.Print("[Player] Killed by " + cause + ".");
    }
}

public sealed class BuffManager
{
    public List<BuffContainer> containers = new List<BuffContainer>();

    public bool HasBuffContainer(string id) => containers.Any(c => c.id == id);
    public void RemoveBuffContainer(string id) => containers.RemoveAll(c => c.id == id);

    internal void Tick(float dt)
    {
        foreach (BuffContainer c in containers.ToArray())
        {
            if (!c.loseOverTime) continue;
            c.buffTime -= c.loseRate * dt;
            if (c.buffTime <= 0f) containers.Remove(c);
        }
    }
}

[Serializable]
public class BuffContainer
{
    public string id;
    public string desc;
    public float loseRate;
    public bool loseRateEffectedByPerks;
    public float buffTime = 1f;
    public bool loseOverTime;
    public float multiplier = 1f;
    public List<Buff> buffs = new List<Buff>();

    [Serializable]
    public class Buff
    {
        public string id;
        public float maxAmount;
        public float amount;
    }

    // Each buff starts at its full strength times the container's multiplier.
    public void Initialize()
    {
        foreach (Buff b in buffs) b.amount = b.maxAmount * multiplier;
    }
}

[Serializable]
public class Item
{
    public string itemName;
    public string prefabName;
    public List<string> itemTags = new List<string>();

    public Item GetClone(Transform holder, bool keepInstanceData) =>
        new Item { itemName = itemName, prefabName = prefabName, itemTags = new List<string>(itemTags) };
}

public sealed class Item_Object : MonoBehaviour
{
    public Item itemData;
}

public sealed class HandItem_Buff : MonoBehaviour
{
    public Item item;
    public BuffContainer buff;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate()
    {
        Host.Print("[Item] Used " + item.itemName + ".");
        ENT_Player.playerObject.Buff(buff);
    }
}

public sealed class Inventory : MonoBehaviour
{
    public static Inventory instance;

    public int unencumberedItems = 5;
    public int maxEncumberedItems = 10;
    public bool encumbered;
    public List<Item> items = new List<Item>();
    int pouchMaxCapacity = 5;
    List<Pouch> pouches = new List<Pouch> { new Pouch(), new Pouch() };

    [Serializable]
    public class Pouch
    {
        public int maxCapacity = 5;
        public int maxLargeCapacity = 2;
        public List<Item> items = new List<Item>();

        // Items past the capacity fall out of the pouch.
        public void UpdatePouch()
        {
            if (items.Count > maxCapacity) items.RemoveRange(maxCapacity, items.Count - maxCapacity);
        }
    }

    void Awake() => instance = this;

    public List<Pouch> GetAllPouches() => pouches;

    public bool HasItemWithTag(string tag, bool includePouches) =>
        items.Concat(includePouches ? pouches.SelectMany(p => p.items) : Enumerable.Empty<Item>()).Any(i => i.itemTags.Contains(tag));

    public void AddItemToInventoryScreen(Vector3 position, Item item, bool fromWorld, bool playSound, bool select)
    {
        items.Add(item);
        CalculateEncumberance(false);
        Host.Print("[Inventory] Added " + item.itemName + ".");
    }

    public void CalculateEncumberance(bool notify) =>
        encumbered = items.Count > unencumberedItems || pouches.Any(p => p.items.Count > pouchMaxCapacity);
}

public sealed class CL_CameraControl : MonoBehaviour
{
    float shakeAmount;
    float swayAmount;
    float curSway;
    float swaySpeed = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShakeCamera(float amount) => shakeAmount = Mathf.Max(shakeAmount, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShakeCamera(Vector3 position, float amount, float distance) =>
        shakeAmount = Mathf.Max(shakeAmount, amount * Mathf.Clamp01(1f - Vector3.Distance(position, transform.position) / distance));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCameraSway(float amount, float speed)
    {
        swayAmount = amount;
        swaySpeed = speed;
    }

    // Shake and sway move the first child, which carries the camera.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        shakeAmount = Mathf.Max(0f, shakeAmount - Time.deltaTime);
        curSway = Mathf.Lerp(curSway, swayAmount, 0.2f);
        if (transform.childCount == 0) return;
        float wave = Mathf.Sin(Time.time * swaySpeed * 6.283f);
        Transform child = transform.GetChild(0);
        child.localPosition = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), 0f) * shakeAmount * 0.1f
                              + new Vector3(wave * curSway * 0.05f, 0f, 0f);
        child.localRotation = Quaternion.Euler(0f, 0f, wave * curSway);
    }
}
