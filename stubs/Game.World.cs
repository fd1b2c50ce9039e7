// Stand-in for the game's world: painted ground, build pieces, mounts and their saddles, network
// views that hand calls to what registered them, and sound effects. Plain, with no physics or AI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
	private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

	// Cells of one metre, m_width a side, centred on the heightmap's position.
	public const int m_width = 128;
	private Color[] m_paintMask;

	private void Awake()
	{
		m_paintMask = new Color[m_width * m_width];
		s_heightmaps.Add(this);
	}

	public static List<Heightmap> GetAllHeightmaps() { return s_heightmaps; }

	public static Heightmap FindHeightmap(Vector3 point)
	{
		return s_heightmaps.Find(h => h.GetCell(point) >= 0);
	}

	public Color GetPaintMask(Vector3 worldPos)
	{
		int cell = GetCell(worldPos);
		return cell >= 0 ? m_paintMask[cell] : default;
	}

	// Paints every cell whose centre lies within radius of worldPos.
	public void Paint(Vector3 worldPos, float radius, Color color)
	{
		for (int cell = 0; cell < m_paintMask.Length; cell++)
		{
			Vector3 centre = Corner() + new Vector3(cell % m_width + 0.5f, 0f, cell / m_width + 0.5f);
			centre.y = worldPos.y;
			if (Vector3.Distance(centre, worldPos) <= radius) { m_paintMask[cell] = color; }
		}
	}

	// The cell under the point, or -1 outside the heightmap.
	private int GetCell(Vector3 point)
	{
		Vector3 local = point - Corner();
		int x = (int)MathF.Floor(local.x);
		int z = (int)MathF.Floor(local.z);
		return x >= 0 && x < m_width && z >= 0 && z < m_width ? z * m_width + x : -1;
	}

	private Vector3 Corner()
	{
		return transform.position - new Vector3(m_width / 2, 0f, m_width / 2);
	}
}

public class Piece : MonoBehaviour
{
}

public static class ZDOVars
{
	public static readonly string s_follow = "follow";
}

public class ZDO
{
	private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

	public string GetString(string name, string defaultValue = "")
	{
		return m_strings.TryGetValue(name, out string value) ? value : defaultValue;
	}

	public void Set(string name, string value) { m_strings[name] = value; }
}

public class ZNetView : MonoBehaviour
{
	private readonly ZDO m_zdo = new ZDO();
	private readonly Dictionary<string, Action<object[]>> m_functions = new Dictionary<string, Action<object[]>>();

	public bool IsValid() { return m_zdo != null; }

	public ZDO GetZDO() { return m_zdo; }

	public void Register(string name, Action<object[]> function) { m_functions[name] = function; }

	// Hands the call to what registered that name here.
	public void InvokeRPC(string method, params object[] parameters)
	{
		if (m_functions.TryGetValue(method, out Action<object[]> function)) { function(parameters); }
	}
}

// Sits on an object under the mount, added once that object has its parent.
public class Sadle : MonoBehaviour
{
	public enum Speed { Stop, Walk, Run, Turn, NoChange }

	private Speed m_speed = Speed.Stop;
	private ZNetView m_nview;
	// What the mount was last sent under "Controls".
	public Vector3 m_rideDir;
	public int m_rideSpeed;
	public float m_rideSkill;

	private void Awake()
	{
		m_nview = GetComponentInParent<ZNetView>();
		m_nview?.Register("Controls", args => RPC_Controls((Vector3)args[0], (int)args[1], (float)args[2]));
	}

	public bool IsValid() { return m_nview != null && m_nview.IsValid(); }

	public Character GetCharacter() { return GetComponentInParent<Character>(); }

	// Ridden when it is some player's doodad controller.
	public bool HaveValidUser()
	{
		return Character.GetAllCharacters().Exists(c => c is Player player && player.GetDoodadController() == this);
	}

	// The rider's controls: forward speeds up, back stops, and the mount is steered along the look.
	public void ApplyControls(Vector3 moveDir, Vector3 lookDir, bool run, float rideSkill)
	{
		Speed speed = moveDir.z > 0.5f ? (run ? Speed.Run : Speed.Walk) : moveDir.z < -0.5f ? Speed.Stop : Speed.NoChange;
		m_nview.InvokeRPC("Controls", lookDir, (int)speed, rideSkill);
	}

	private void RPC_Controls(Vector3 rideDir, int rideSpeed, float skill)
	{
		m_rideDir = rideDir;
		m_rideSpeed = rideSpeed;
		m_rideSkill = skill;
		if (rideSpeed != (int)Speed.NoChange) { m_speed = (Speed)rideSpeed; }
	}
}

public class Tameable : MonoBehaviour
{
	public Sadle m_saddle;
	public EffectList m_petEffect = new EffectList();

	public string GetHoverName() { return GetComponent<Character>().GetHoverName(); }

	// Toggles following the user: the user's name under ZDOVars.s_follow, or nothing.
	public void Command(Player user, bool message)
	{
		ZDO zdo = GetComponent<ZNetView>().GetZDO();
		zdo.Set(ZDOVars.s_follow, zdo.GetString(ZDOVars.s_follow) == user.GetPlayerName() ? "" : user.GetPlayerName());
	}
}

public class BaseAI : MonoBehaviour
{
	public EffectList m_idleSound = new EffectList();
	public EffectList m_alertedEffects = new EffectList();
}

public class EffectList
{
	public EffectData[] m_effectPrefabs = new EffectData[0];

	public class EffectData
	{
		public GameObject m_prefab;
		public bool m_enabled = true;
	}

	public bool HasEffects()
	{
		return Array.Exists(m_effectPrefabs, e => e.m_enabled && e.m_prefab != null);
	}

	// A copy of each enabled prefab at pos, under parent.
	public GameObject[] Create(Vector3 pos, Quaternion rot, Transform parent)
	{
		List<GameObject> created = new List<GameObject>();
		foreach (EffectData effect in m_effectPrefabs)
		{
			if (effect.m_enabled && effect.m_prefab != null)
			{
				created.Add(UnityEngine.Object.Instantiate(effect.m_prefab, pos, rot, parent));
			}
		}
		return created.ToArray();
	}
}
