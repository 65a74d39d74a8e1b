// The host's part, in place of the game: loads the plug-in as the loader does, holds a small world
// (flat ground under one painted heightmap, the local player) and runs its frames.
using System;
using System.Reflection;
using BepInEx;
using UnityEngine;

public class Host : IDisposable
{
    public const float FrameTime = 0.02f;
    public const float RunSpeed = 5f;
    public readonly GameObject plugin;
    public readonly GameObject ground;
    public readonly Player player;
    public readonly Heightmap heightmap;

    public Host()
    {
        ground = Box("ground", "terrain", new Vector3(0, -0.5f, 0), new Vector3(200, 1, 200));
        heightmap = new GameObject("heightmap").AddComponent<Heightmap>();
        heightmap.m_width = 200;
        player = new GameObject("player").AddComponent<Player>();
        Player.m_localPlayer = player;
        plugin = LoadPlugins();
        Time.deltaTime = FrameTime;
    }

    // As the loader: each BaseUnityPlugin with [BepInPlugin] in the plug-in's assembly is added to a
    // new GameObject, which runs its Awake.
    private static GameObject LoadPlugins()
    {
        GameObject plugin = null;
        foreach (Type type in Assembly.Load("AutoFollowPath").GetTypes())
        {
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            if (info != null && type.IsSubclassOf(typeof(BaseUnityPlugin)))
            {
                plugin = new GameObject(info.Name);
                plugin.AddComponent(type);
            }
        }
        return plugin;
    }

    public static GameObject Box(string name, string layer, Vector3 center, Vector3 size)
    {
        GameObject box = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        box.AddComponent<BoxCollider>().size = size;
        box.transform.position = center;
        return box;
    }

    // A mount standing at position: a Character with a body on layer character, and a Sadle on a
    // child, ridden by user (0 for nobody).
    public static Sadle Mount(Vector3 position, long user)
    {
        GameObject mount = new GameObject("mount") { layer = LayerMask.NameToLayer("character") };
        mount.transform.position = position;
        BoxCollider body = mount.AddComponent<BoxCollider>();
        body.center = new Vector3(0, 1, 0);
        body.size = new Vector3(1, 2, 2);
        Sadle sadle = new GameObject("saddle").AddComponent<Sadle>();
        sadle.transform.parent = mount.transform;
        sadle.m_character = mount.AddComponent<Character>();
        sadle.m_user = user;
        return sadle;
    }

    public void Ride(Sadle sadle)
    {
        player.m_doodadController = sadle;
        player.transform.position = sadle.m_character.transform.position;
    }

    public void Road(float minX, float minZ, float maxX, float maxZ, Color paint)
    {
        heightmap.Paint(new Vector3(minX, 0, minZ), new Vector3(maxX, 0, maxZ), paint);
    }

    // A paved road that runs north and bends east, with a rock at one side of it before the bend.
    public void RoadWithBend()
    {
        Road(-3, -5, 3, 30, Heightmap.m_paintMaskPaved);
        Road(-3, 24, 60, 30, Heightmap.m_paintMaskPaved);
        Box("rock", "static_solid", new Vector3(-1.5f, 1, 12), new Vector3(4, 2, 2));
    }

    // One frame of Time.deltaTime: Update on the plug-in and on every player, the local player's
    // controls (the host's own never run), then the player, or the mount it rides, moves along its
    // direction at a running pace and turns to face it. A key pressed before the call is down in
    // this frame.
    public void Frame()
    {
        plugin.SendMessage("Update");
        foreach (Player each in UnityEngine.Object.FindObjectsOfType<Player>())
        {
            each.gameObject.SendMessage("Update");
        }
        player.SetControls(player.m_moveDir, false);
        if (player.m_doodadController is Sadle sadle)
        {
            Move(sadle.m_character.transform, sadle.m_controlDir * sadle.m_character.GetRunSpeedFactor());
            player.transform.position = sadle.m_character.transform.position;
        }
        else if (player.m_autoRun)
        {
            Move(player.transform, player.m_moveDir);
        }
        Time.frameCount++;
    }

    private static void Move(Transform transform, Vector3 direction)
    {
        if (direction.magnitude > 0)
        {
            transform.position += direction * (RunSpeed * Time.deltaTime);
            transform.forward = direction;
        }
    }

    // Takes the whole world down; the plug-in's OnDestroy removes its patches.
    public void Dispose()
    {
        foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
        {
            UnityEngine.Object.Destroy(go);
        }
        Player.m_localPlayer = null;
    }
}
