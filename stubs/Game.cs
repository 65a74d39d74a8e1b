// Stand-in for the game's classes that the plug-in uses (global namespace, as the plug-in names
// them), which can't be had here. Plain state that the host sets and reads; the methods that the
// plug-in patches are kept from inlining so that Harmony's patches take effect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDoodadController
{
    Component GetControlledComponent();
}

public class Character : MonoBehaviour
{
    // A rider is on it when its saddle has a user.
    public bool HaveRider() => GetComponentInChildren<Sadle>()?.GetUser() > 0;

    // The base factor; the game's skills and equipment are not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public bool m_autoRun;
    public bool m_debugFly;
    public bool m_run;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public Vector3 m_moveDir;
    public IDoodadController m_doodadController;

    public bool IsDebugFlying() => m_debugFly;

    // The controls for this frame; the host reads m_run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool run)
    {
        m_run = run;
    }

    // The host's frame call on the player (its own movement is the host's).
    private void Update()
    {
    }
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public Character m_character;
    public Vector3 m_controlDir;
    public long m_user;
    public float m_stamina = 100f;

    public Component GetControlledComponent() => m_character;

    // The rider's id, 0 when nobody rides.
    public long GetUser() => m_user;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v)
    {
        m_stamina = Math.Max(0, m_stamina - v);
    }
}

// Marks a built piece.
public class Piece : MonoBehaviour
{
}

// A square grid of paint colours, m_width vertices a side, m_scale apart, centred on its position.
public class Heightmap : MonoBehaviour
{
    public static Color m_paintMaskPaved = new Color(0, 0, 1);
    public static Color m_paintMaskDirt = new Color(1, 0, 0);
    public static Color m_paintMaskNothing = new Color(0, 0, 0);
    public int m_width = 64;
    public float m_scale = 1f;
    private Color[] m_paintMask;

    private Color[] PaintMask => m_paintMask ??= Enumerable.Repeat(m_paintMaskNothing, m_width * m_width).ToArray();

    private float Half => m_width * m_scale / 2;

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in UnityEngine.Object.FindObjectsOfType<Heightmap>())
        {
            Vector3 p = h.transform.position;
            if (Math.Abs(point.x - p.x) <= h.Half + radius && Math.Abs(point.z - p.z) <= h.Half + radius)
            {
                heightmaps.Add(h);
            }
        }
    }

    public void WorldToVertex(Vector3 point, out int x, out int y)
    {
        Vector3 p = transform.position;
        x = Math.Clamp((int)Math.Floor((point.x - p.x + Half) / m_scale), 0, m_width - 1);
        y = Math.Clamp((int)Math.Floor((point.z - p.z + Half) / m_scale), 0, m_width - 1);
    }

    public Color GetPaintMask(int x, int y) => PaintMask[y * m_width + x];

    // The host's brush: paints each vertex whose cell's centre lies between min and max (x, z).
    public void Paint(Vector3 min, Vector3 max, Color color)
    {
        for (int y = 0; y < m_width; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                Vector3 centre = transform.position + new Vector3((x + 0.5f) * m_scale - Half, 0, (y + 0.5f) * m_scale - Half);
                if (centre.x >= min.x && centre.x <= max.x && centre.z >= min.z && centre.z <= max.z)
                {
                    PaintMask[y * m_width + x] = color;
                }
            }
        }
    }
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode>();

    public static void AddButton(string name, KeyCode key) => buttons[name] = key;

    public static bool GetButtonDown(string name) => buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}
