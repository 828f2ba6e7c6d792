// Stand-in for the game's content and main scene, made in code: shaders, clips, prefabs, Addressables levels, managers, the player and the Mass.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

internal static class Content
{
    // A box-shaped mesh of the given vertex count; the first two vertices are its corners, so its bounds survive a recalculation.
    internal static Mesh BoxMesh(string name, int vertexCount, Vector3 center, Vector3 size)
    {
        Vector3[] vertices = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            int corner = i == 1 ? 7 : i % 8;
            vertices[i] = center + Vector3.Scale(size * 0.5f, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
        }
        return new Mesh { name = name, vertices = vertices, bounds = new Bounds(center, size) };
    }

    static GameObject Asset(string name) => new GameObject(name) { isAsset = true };

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject g = new GameObject(name);
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = localPosition;
        return g;
    }

    static GameObject Body(GameObject go, Vector3 center, Vector3 size, Material material, bool collider)
    {
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(go.name + "_Mesh", 24, center, size);
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        if (!collider) return go;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return go;
    }

    static GameObject ItemPrefab(string prefab, string itemName, string tag, BuffContainer buff, Material material)
    {
        GameObject go = Body(Asset(prefab), new Vector3(0f, 0.1f, 0f), new Vector3(0.2f, 0.2f, 0.2f), material, true);
        Item item = new Item { itemName = itemName, prefabName = prefab };
        if (tag != null) item.itemTags.Add(tag);
        go.AddComponent<Item_Object>().itemData = item;
        if (buff != null)
        {
            HandItem_Buff hand = go.AddComponent<HandItem_Buff>();
            hand.item = item;
            hand.buff = buff;
        }
        return go;
    }

    static BuffContainer Buff(string id, string buffId, float amount, float loseRate) => new BuffContainer
    {
        id = id, loseRate = loseRate, loseOverTime = true,
        buffs = new List<BuffContainer.Buff> { new BuffContainer.Buff { id = buffId, maxAmount = amount, amount = amount } }
    };

    /// <summary>
    /// This AssetReference wraps a factory that builds the level root on demand. In Addressables,
    /// an AssetReference holds an asset GUID string and the prefab is loaded asynchronously.
    /// </summary>
    static WKAssetDatabase.LevelAsset Level(string id, Action<GameObject> fill) => new WKAssetDatabase.LevelAsset
    {
        id = id,
        levelAssetReference = new AssetReference(() => { GameObject root = Asset(id); fill(root); return root; })
    };

    internal static void Create()
    {
        // These shaders are built with new and a property list. In Unity a Shader has no public
        // constructor and is loaded from project assets, for example with Shader.Find.
        Shader baseShader = new Shader
        {
            name = "Dark Machine/SHDR_Base",
            properties = new[] { "_MainTex", "_Color", "_Noise", "_Shimmer", "_ShimmerTextureMix", "_CorruptAmount", "_Emission", "_EmissionMultiplier",
                                 "_Shading", "_Bright", "_IgnoreFog", "_DitherAmount", "_Wiggle", "_WorldWiggleModifier", "_ROUNDMULT" }
        };
        Shader unlit = new Shader
        {
            name = "Dark Machine/SHDR_Base_UnlitTransparent",
            properties = new[] { "_MainTex", "_Color", "_IgnoreFog", "_Bright", "_Shading", "_DitherAmount", "_CorruptDistance", "_Wiggle",
                                 "_WorldWiggleModifier", "_ROUNDMULT", "_ScrollX", "_ScrollY" }
        };
        new Shader { name = "Sprites/Default", properties = new[] { "_MainTex", "_Color" } };
        Material concrete = new Material(baseShader) { name = "M_Concrete_Base" };
        new Material(unlit) { name = "M_Haze_Unlit" };

        // These clips are made with new and given a length directly. In Unity, AudioClip.length is
        // read-only, and clips come from imported assets or from AudioClip.Create.
        foreach ((string clip, float length) in new[] { ("mech_civilian_elevator_button_beep", 0.4f), ("generator_power_up", 2.5f),
                     ("elevator_chime1", 1.2f), ("den_face_call", 2.4f) })
            new AudioClip { name = clip, length = length };
        AudioClip faceScream = new AudioClip { name = "MFace_hunt_start1", length = 3.1f };
        List<AudioManager.Soundtrack> music = new List<AudioManager.Soundtrack>();
        foreach ((string track, float volume) in new[] { ("title-theme", 1f), ("pipeworks-intro", 0.8f), ("periphery-delta", 0.9f), ("calmbeforestorm", 0.7f) })
            music.Add(new AudioManager.Soundtrack { name = track, volume = volume, clip = new AudioClip { name = track, length = 180f } });

        GameObject injector = ItemPrefab("Item_Injector", "Injector", null, Buff("injector", "addSpeed", 1f, 0.05f), concrete);
        GameObject blinkEye = ItemPrefab("Item_BlinkEye", "Blink Eye", null, null, concrete);
        GameObject pills = ItemPrefab("Item_Pillbottle", "Pills", null, Buff("pills", "addGroundedSpeed", 0.5f, 0.1f), concrete);
        GameObject crate = Body(Asset("Prop_Crate_Large_01"), new Vector3(0f, 0.6f, 0f), new Vector3(1.2f, 1.2f, 1.2f), concrete, true);
        crate.AddComponent<CL_Prop>();

        WKAssetDatabase db = CL_AssetManager.database = new WKAssetDatabase();
        db.itemPrefabs.AddRange(new[] { ItemPrefab("Item_Hammer", "Hammer", "hammer", null, concrete), injector, blinkEye, pills });
        db.entityPrefabs.Add(crate);
        db.levelAssets.Add(Level("SafeArea_01", root =>
        {
            GameObject go = Body(Child(root, "Vending_Machine", new Vector3(4f, 0f, 2f)), new Vector3(0f, 1f, 0f), new Vector3(1.2f, 2f, 0.9f), concrete, true);
            ENV_VendingMachine vm = go.AddComponent<ENV_VendingMachine>();
            vm.spawnSpot = Child(go, "SpawnSpot", new Vector3(0f, 0.9f, 0.6f)).transform;
            vm.buttons = new[] { new ENV_VendingMachine.VendingButton(), new ENV_VendingMachine.VendingButton(), new ENV_VendingMachine.VendingButton() };
            foreach ((string label, GameObject item, int price, float chance) in new[] { ("Injector", injector, 2, 0.5f), ("Blink Eye", blinkEye, 4, 0.3f), ("Pills", pills, 3, 0.6f) })
                vm.purchaseList.Add(new ENV_VendingMachine.Purchase { name = label, itemObject = item.GetComponent<Item_Object>(), price = price, chance = chance });
        }));
        db.levelAssets.Add(Level("RottenDuct_01", root =>
        {
            GameObject go = Body(Child(root, "Denizen_Remains_Active", new Vector3(0f, 0f, 12f)), new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.8f), concrete, true);
            go.AddComponent<Rigidbody>();
            go.AddComponent<DEN_Remains_Active>();
        }));
        db.levelAssets.Add(Level("Abyss_01", root =>
        {
            GameObject go = Body(Child(Child(root, "DEN_Face_Root", new Vector3(0f, 40f, 0f)), "Denizen_Face", Vector3.zero), Vector3.zero, new Vector3(3f, 3f, 0.5f), concrete, true);
            go.AddComponent<DEN_Face>();
            UT_AudioClipHandler.AudioSet set = new UT_AudioClipHandler.AudioSet();
            set.clips.Add(faceScream);
            UT_AudioClipHandler.AudioGroup group = new UT_AudioClipHandler.AudioGroup();
            group.audioSets.Add(set);
            go.AddComponent<UT_AudioClipHandler>().groups.Add(group);
        }));
        db.levelAssets.Add(Level("RoachRun_01", root =>
        {
            foreach (string roach in new[] { "Denizen_Roach", "Denizen_Roach_Gold", "Denizen_Roach_Platinum" })
                Body(Child(root, roach, new Vector3(0f, 0f, 3f)), new Vector3(0f, 0.05f, 0f), new Vector3(0.2f, 0.1f, 0.35f), concrete, false).AddComponent<DEN_Roach>();
        }));

        new GameObject("GameManager").AddComponent<CL_GameManager>();
        new GameObject("CommandConsole").AddComponent<CommandConsole>();
        new GameObject("FXManager").AddComponent<FXManager>();
        new GameObject("AudioManager").AddComponent<AudioManager>().music = music;
        new GameObject("WorldLoader").AddComponent<WorldLoader>();

        GameObject playerGo = new GameObject("Player") { layer = 8 };
        CL_GameManager.gMan.localPlayer = playerGo.AddComponent<ENT_Player>();
        playerGo.AddComponent<Inventory>();
        GameObject rig = Child(playerGo, "CameraControl", new Vector3(0f, 1.6f, 0f));
        rig.AddComponent<CL_CameraControl>();
        // The main camera is assigned directly here. In Unity, Camera.main is read-only and
        // returns the first enabled camera tagged MainCamera.
        Camera.mainCamera = Child(rig, "Main Camera", Vector3.zero).AddComponent<Camera>();

        GameObject massGo = new GameObject("DEN_DeathFloor");
        massGo.transform.position = new Vector3(0f, -100f, 0f);
        DEN_DeathFloor mass = massGo.AddComponent<DEN_DeathFloor>();
        mass.visualRoot = Body(Child(massGo, "MassVisual", Vector3.zero), Vector3.zero, new Vector3(200f, 0f, 200f), new Material(baseShader) { name = "M_Mass" }, false);
        mass.deathFloorRenderer = mass.visualRoot.GetComponent<MeshRenderer>();
    }
}
