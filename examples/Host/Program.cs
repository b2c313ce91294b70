// The start: plays the part of the game and the mod loader on the engine stand-in. It loads the
// plugin as BepInEx does, builds a small level and runs the commands given as arguments at 60
// frames a second: wait S, key K, screen, click N, slide N V, type N TEXT, poses, cursor,
// lang zh|en, leave.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JellyInteractMod;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The level's campfire: an interactible that is neither an item nor a character.</summary>
public class Campfire : MonoBehaviour, IInteractible { }

/// <summary>Locks and hides the cursor every frame, as a first-person game does.</summary>
public class GameCursor : MonoBehaviour
{
    private void Awake() { LateUpdate(); }

    private void LateUpdate()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public static class Host
{
    public const float FrameTime = 1f / 60f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The level's objects, one line each in `poses`.</summary>
    public static readonly List<GameObject> Level = new List<GameObject>();
    public static Plugin Plugin;

    public static int Main(string[] args)
    {
        Start();
        try { Run(args); }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
        {
            Console.Error.WriteLine("bad command (" + e.Message + "); commands: wait S, key K, screen, click N, slide N V, type N TEXT, poses, cursor, lang zh|en, leave");
            return 2;
        }
        return 0;
    }

    /// <summary>Loads the plugin on a manager object that survives scene loads, then builds the level.</summary>
    public static void Start()
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<GameCursor>();
        Plugin = manager.AddComponent<Plugin>();
        BuildLevel();
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Frame(FrameTime);
    }

    public static void Run(params string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "wait": Frames((int)Math.Round(float.Parse(args[++i], Inv) * 60f)); break;
                case "key": Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), args[++i], true)); Frames(1); break;
                case "screen": foreach (var line in Engine.Screen) Console.WriteLine(line); break;
                case "click": Engine.Act(int.Parse(args[++i], Inv), null); Frames(1); break;
                case "slide":
                case "type": Engine.Act(int.Parse(args[++i], Inv), args[++i]); Frames(1); break;
                case "poses": Poses(); break;
                case "cursor": Console.WriteLine("cursor: " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden")); break;
                case "lang": LocalizedText.CURRENT_LANGUAGE = args[++i] == "zh" ? LocalizedText.Language.SimplifiedChinese : LocalizedText.Language.English; break;
                case "leave": Engine.LoadScene(); Frames(1); break;
                default: throw new ArgumentException("unknown command: " + args[i]);
            }
        }
    }

    /// <summary>Name, animator, world bounds of the enabled renderers and collider positions of each level object.</summary>
    public static void Poses()
    {
        foreach (var go in Level)
        {
            if (!go) { Console.WriteLine("(gone)"); continue; }
            bool anim = go.GetComponents<MonoBehaviour>().Any(c => c.GetType().Name == "JellyAnimator");
            Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled && r.gameObject.activeInHierarchy && Owner(r) == go))
            {
                var smr = r as SkinnedMeshRenderer;
                var m = (smr != null && smr.rootBone != null ? smr.rootBone : r.transform).localToWorldMatrix;
                var b = r.localBounds;
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            var colliders = go.GetComponentsInChildren<Collider>(true).Where(c => Owner(c) == go).Select(c => c.transform.position.ToString("F2"));
            Console.WriteLine(go.name + " anim=" + (anim ? "yes" : "no") + " min=" + min.ToString("F2") + " max=" + max.ToString("F2")
                + " colliders=" + string.Join(" ", colliders));
        }
    }

    private static GameObject Owner(Component c) => ((Component)c.GetComponentInParent<IInteractible>(true)).gameObject;

    private static GameObject Make(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // A mesh of the given size standing on the object's origin.
    private static void AddMesh(GameObject go, Vector3 size)
    {
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, size.y * 0.5f, 0f), size) };
        go.AddComponent<MeshRenderer>();
    }

    // A character: a skinned body whose hip bone carries a collider.
    private static GameObject Player(string name, Vector3 position, bool isBot)
    {
        var go = Make(name, null, position);
        var character = go.AddComponent<Character>();
        character.isBot = isBot;
        go.AddComponent<CharacterInteractible>().character = character;
        go.AddComponent<Photon.Pun.PhotonView>();
        var hips = Make("Hips", Make("Armature", go.transform, Vector3.zero).transform, new Vector3(0f, 0.9f, 0f));
        hips.AddComponent<Collider>();
        var body = Make("Body", go.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        body.rootBone = hips.transform;
        body.localBounds = new Bounds(Vector3.zero, new Vector3(0.6f, 1.8f, 0.4f));
        Level.Add(go);
        return go;
    }

    // An item with its collider on the root, and its mesh on the root or on a child.
    private static GameObject ItemAt(string name, Transform parent, Vector3 position, ItemState state, bool meshChild)
    {
        var go = Make(name, parent, position);
        go.AddComponent<Item>().itemState = state;
        go.AddComponent<Photon.Pun.PhotonView>();
        go.AddComponent<Collider>();
        AddMesh(meshChild ? Make("Model", go.transform, Vector3.zero) : go, new Vector3(0.6f, 0.8f, 0.4f));
        Level.Add(go);
        return go;
    }

    private static void BuildLevel()
    {
        Level.Clear();
        var local = Player("Player", Vector3.zero, false);
        Character.localCharacter = local.GetComponent<Character>();
        Make("Main Camera", local.transform, new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        ItemAt("Flask", local.transform, new Vector3(0.3f, 1.1f, 0.4f), ItemState.Held, false);

        var remote = Player("Player (Remote)", new Vector3(3f, 0f, 2f), false);
        var backpack = Make("BackpackOnBack", remote.transform, new Vector3(0f, 1.1f, -0.35f));
        backpack.AddComponent<BackpackOnBackVisuals>();
        AddMesh(backpack, new Vector3(0.5f, 0.6f, 0.3f));
        Level.Add(backpack);
        Player("Mushroom Zombie", new Vector3(-4f, 0f, 3f), true);

        ItemAt("Crate", null, new Vector3(2f, 0f, 5f), ItemState.Ground, false);
        // Lying on its side, so its own vertical axis is not the world's.
        ItemAt("Apple", null, new Vector3(-2f, 0.3f, 4f), ItemState.Ground, true).transform.localRotation = Quaternion.AngleAxis(90f, Vector3.forward);
        ItemAt("Rocket", null, new Vector3(4f, 0f, -3f), ItemState.Ground, true);
        ItemAt("Rock", null, new Vector3(-3f, 0f, -3f), ItemState.Ground, true);
        ItemAt("Far Crate", null, new Vector3(200f, 0f, 0f), ItemState.Ground, true);

        var fire = Make("Campfire", null, new Vector3(0f, 0f, -5f));
        fire.AddComponent<Campfire>();
        fire.AddComponent<Collider>();
        AddMesh(Make("Logs", fire.transform, Vector3.zero), new Vector3(1f, 0.4f, 1f));
        Make("Fire VFX", fire.transform, new Vector3(0f, 0.6f, 0f)).AddComponent<ParticleSystemRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(0.4f, 0.6f, 0.4f));
        Level.Add(fire);
    }
}
