// Stand-in for the game's interactive props: buttons, lamps, handholds, tags, surface types and the vending machine.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

public sealed class CL_Button : MonoBehaviour
{
    public bool active = true;
    public int maxPresses;
    public float pressCooldown;
    public bool hammerCanPress;
    public bool projectilesCanPress;
    public AudioClip pressSound;
    public UnityEvent activeEvent = new UnityEvent();
    int presses;
    float lastPress = float.NegativeInfinity;

    // What the player's interaction does: refused while inactive or cooling down; maxPresses 0 is unlimited.
    internal void Press()
    {
        if (!active || Time.time < lastPress + pressCooldown)
        {
            Host.Print($"[Button] {gameObject.name} does not respond.");
            return;
        }
        lastPress = Time.time;
        presses++;
        if (maxPresses > 0 && presses >= maxPresses) active = false;
        Host.Print($"[Button] {gameObject.name} pressed.");
        if (pressSound != null) AudioManager.PlaySound(pressSound, transform.position, 1f, 1f, 1f, false, 1f, null, "");
        activeEvent.Invoke();
    }
}

public sealed class CL_Lamp : MonoBehaviour
{
    public bool lampActive = true;
    public float range = 10f;
    public float curRange = 10f;
    public Color startColor = Color.white;
    public Color color = Color.white;
    public float intensity = 1f;
    public int attentuation = 1;
    public float emissiveMult = 1f;
    public float bypassLightmap;
    public float forwardPlusHiddenMult = 1f;
    public bool prioritizeOnEnable;
}

public sealed class CL_Handhold : MonoBehaviour { }

public sealed class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();
    public void AddTag(string tag) { if (!tags.Contains(tag)) tags.Add(tag); }
}

public sealed class ObjectMaterial : MonoBehaviour
{
    public enum MaterialType { Concrete, Metal, MetalWeak }
    public MaterialType type;
}

public sealed class ENV_VendingMachine : MonoBehaviour
{
    public VendingButton[] buttons = Array.Empty<VendingButton>();
    public List<Purchase> purchaseList = new List<Purchase>();
    public bool singlePurchase = true;
    public bool ignoreRequirements;
    public bool randomGeneration = true;
    public bool fillFromPurchaseListInOrder;
    public string vendorId = "";
    public Transform spawnSpot;
    bool hasGenerated;

    [Serializable]
    public class SpawnSettings
    {
        public Vector3 offset;
    }

    [Serializable]
    public class Purchase
    {
        public string name;
        public float chance = 1f;
        public SpawnSettings spawnSettings;
        public Item_Object itemObject;
        public List<GameObject> spawnAssets = new List<GameObject>();
        public int price;
        public Sprite purchaseSprite;
        public string requiredItemTag = "";
        public bool competitive;
        public bool ignoreUnlocked;
    }

    [Serializable]
    public class VendingButton
    {
        public bool available = true;
        public Purchase purchase;
        public string display = "";
    }

    void Start()
    {
        if (hasGenerated) return;
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].purchase = purchaseList.Count == 0 ? null
                : fillFromPurchaseListInOrder ? purchaseList[i % purchaseList.Count]
                : randomGeneration ? PickByChance() : null;
            buttons[i].available = true;
        }
        hasGenerated = true;
        UpdateButtons();
    }

    Purchase PickByChance()
    {
        float roll = UnityEngine.Random.value * purchaseList.Sum(p => p.chance);
        foreach (Purchase p in purchaseList)
            if ((roll -= p.chance) <= 0f) return p;
        return purchaseList[purchaseList.Count - 1];
    }

    void UpdateButtons()
    {
        foreach (VendingButton b in buttons)
            b.display = b.purchase == null ? "EMPTY" : b.available ? $"{b.purchase.name} {b.purchase.price}" : "SOLD OUT";
    }

    // A purchase spawns the item at the spawn spot and makes the button, or with singlePurchase every button, unavailable.
    internal void Buy(int index)
    {
        VendingButton b = index >= 0 && index < buttons.Length ? buttons[index] : null;
        if (b == null || !b.available || b.purchase == null)
        {
            Host.Print($"[Vendor] {gameObject.name}: button {index} is not available.");
            return;
        }
        Purchase p = b.purchase;
        if (!ignoreRequirements && !string.IsNullOrEmpty(p.requiredItemTag) && !Inventory.instance.HasItemWithTag(p.requiredItemTag, true))
        {
            Host.Print($"[Vendor] {gameObject.name}: {p.name} needs a {p.requiredItemTag}.");
            return;
        }
        GameObject item = p.itemObject != null ? p.itemObject.gameObject : p.spawnAssets.FirstOrDefault();
        Vector3 at = (spawnSpot != null ? spawnSpot.position : transform.position) + (p.spawnSettings?.offset ?? Vector3.zero);
        if (item != null) Instantiate(item, at, Quaternion.identity);
        foreach (VendingButton other in singlePurchase ? buttons : new[] { b }) other.available = false;
        UpdateButtons();
        Host.Print($"[Vendor] {gameObject.name} sold {p.name} for {p.price}.");
    }
}
