using System.Collections.Generic;
using System.IO;
using DradaZa;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The patches keep static state, as in the game: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaZa.Tests;

// Plays the loader and the game around the plug-in: loads it once per test process, as the loader
// does, and lays a fresh world with one local player for each test.
internal static class World
{
	internal static readonly Color PathPaint = new Color(1f, 0f, 0f);
	private static readonly Dictionary<object, object> s_defaults = new Dictionary<object, object>();
	private static Plugin s_plugin;
	internal static string LoadLog;
	internal static Heightmap Ground;
	internal static Collider GroundCollider;

	internal static Plugin Plugin
	{
		get
		{
			if (s_plugin == null)
			{
				TextWriter output = System.Console.Out;
				StringWriter log = new StringWriter();
				System.Console.SetOut(log);
				s_plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
				System.Console.SetOut(output);
				LoadLog = log.ToString();
				foreach (object entry in s_plugin.Config.Entries.Values)
				{
					s_defaults[entry] = Traverse.Create(entry).Property("Value").GetValue();
				}
			}
			return s_plugin;
		}
	}

	// Settings back at their defaults, nothing open or held, no characters, a blank ground, and a
	// new local player standing on it after one idle frame.
	internal static Player NewPlayer()
	{
		_ = Plugin;
		foreach (KeyValuePair<object, object> setting in s_defaults)
		{
			Traverse.Create(setting.Key).Property("Value").SetValue(setting.Value);
		}
		Input.keysHeld.Clear();
		Input.keysDown.Clear();
		ZInput.m_buttonsDown.Clear();
		Menu.m_visible = false;
		Localization.instance.m_language = "English";
		Character.GetAllCharacters().Clear();
		Heightmap.GetAllHeightmaps().Clear();
		Time.time += 10f;
		Time.deltaTime = 0.02f;

		GameObject ground = new GameObject("Terrain");
		Ground = ground.AddComponent<Heightmap>();
		GroundCollider = ground.AddComponent<Collider>();
		GameObject playerObject = new GameObject("Player");
		Player player = playerObject.AddComponent<Player>();
		playerObject.AddComponent<PlayerController>();
		player.m_playerName = "Drada";
		player.m_groundContact = true;
		player.m_lastGroundCollider = GroundCollider;
		Player.m_localPlayer = player;
		Frame(player);
		return player;
	}

	// One frame of the game's controls for the player, with the clock moved first.
	internal static void Frame(Player player, float forward = 0f, float right = 0f, bool run = false, bool autoRun = false, bool attack = false, float mouseX = 0f)
	{
		Time.time += Time.deltaTime;
		player.SetControls(new Vector3(right, 0f, forward), attack, false, false, false, false, false, false, false, run, autoRun);
		player.SetMouseLook(new Vector2(mouseX, 0f));
		player.Update();
	}

	// A path two metres wide along the points.
	internal static void PaintPath(params Vector3[] points)
	{
		for (int i = 0; i + 1 < points.Length; i++)
		{
			Vector3 step = (points[i + 1] - points[i]).normalized * 0.5f;
			for (Vector3 p = points[i]; Vector3.Distance(p, points[i + 1]) > 0.25f; p += step)
			{
				Ground.Paint(p, 1f, PathPaint);
			}
		}
	}

	// A tamed, saddled mount at the position.
	internal static Character NewMount(string name, Vector3 position)
	{
		GameObject mountObject = new GameObject(name);
		mountObject.transform.position = position;
		mountObject.AddComponent<ZNetView>();
		Character mount = mountObject.AddComponent<Character>();
		mount.m_name = name;
		mount.m_tamed = true;
		mountObject.AddComponent<BaseAI>();
		Tameable tameable = mountObject.AddComponent<Tameable>();
		GameObject saddle = new GameObject("Saddle");
		saddle.transform.parent = mountObject.transform;
		tameable.m_saddle = saddle.AddComponent<Sadle>();
		mount.m_groundContact = true;
		mount.m_lastGroundCollider = GroundCollider;
		return mount;
	}

	internal static T Get<T>(object instance, string field)
	{
		return (T)AccessTools.Field(instance.GetType(), field).GetValue(instance);
	}
}
