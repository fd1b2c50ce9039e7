// The start: plays the loader's part (creates Plugin through AddComponent, which runs its Awake) and
// the game's (one player on a painted hoe path, a tamed, saddled mount 20 m away, and about three
// seconds of frames calling the game's methods in the game's order).
using System.Collections.Generic;
using System.Linq;
using DradaZa;
using UnityEngine;
using UnityEngine.Audio;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

AudioMixer mixer = new AudioMixer();
mixer.m_groups.Add(new AudioMixerGroup { name = "SFX" });
AudioMan.instance = new AudioMan { m_masterMixer = mixer };

GameObject ground = new GameObject("Terrain");
Heightmap heightmap = ground.AddComponent<Heightmap>();
Collider groundCollider = ground.AddComponent<Collider>();
// Cells within 1.5 m of (0, 0, z) get painted. Centres at x = ±0.5 qualify, and those at ±1.5 lie
// at least √(1.5² + 0.5²) ≈ 1.58 m off, so the strip is two cells wide, from x = -1 to 1 and from
// z = -11 to 61.
for (int z = -10; z <= 60; z++)
{
	heightmap.Paint(new Vector3(0f, 0f, z), 1.5f, new Color(1f, 0f, 0f));
}

GameObject playerObject = new GameObject("Player");
Player player = playerObject.AddComponent<Player>();
playerObject.AddComponent<PlayerController>();
player.m_playerName = "Drada";
player.m_groundContact = true;
player.m_lastGroundCollider = groundCollider;
// GameCamera.GetCameraPosition reads this player's eye every frame.
Player.m_localPlayer = player;

GameObject mountObject = new GameObject("Lox");
mountObject.transform.position = new Vector3(20f, 0f, 0f);
mountObject.AddComponent<ZNetView>();
Character mount = mountObject.AddComponent<Character>();
mount.m_name = "Lox";
mount.m_tamed = true;
mountObject.AddComponent<BaseAI>();
Tameable tameable = mountObject.AddComponent<Tameable>();
GameObject saddle = new GameObject("Saddle");
// The saddle object is parented first so that the Sadle's Awake finds the mount's ZNetView and
// registers Controls there.
saddle.transform.parent = mountObject.transform;
tameable.m_saddle = saddle.AddComponent<Sadle>();

Hud hud = new GameObject("Hud").AddComponent<Hud>();
hud.m_staminaBar2Fast = new GameObject("StaminaBar").AddComponent<GuiBar>();
GameCamera camera = new GameObject("Camera").AddComponent<GameCamera>();

const float dt = 0.02f;
for (int frame = 1; frame <= 150; frame++)
{
	Time.deltaTime = dt;
	Time.time += dt;
	// Keys are cleared each frame, so Y is down only on frame 75, at t = 1.5 s.
	Input.keysDown.Clear();
	if (frame == 75) { Input.keysDown.Add(KeyCode.Y); }

	// Run is held throughout. AutoRun is pressed only on frame 1, which turns auto run on, and the
	// zero movement never ends it.
	player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, true, frame == 1);
	player.SetMouseLook(new Vector2(0f, 0f));
	player.Update();
	player.UpdateStats(dt);
	// By the stub methods alone, stamina loses about 0.1 a frame. Frame 1 stays capped at 100 and
	// then drains 10 × 0.02 to 99.8; frame 2 regains 5 × 1.002 × 0.02 ≈ 0.1 and drains 0.2 again.
	player.CheckRun(Vector3.forward, dt);
	player.transform.position += Vector3.forward * (6f * dt);
	camera.GetCameraPosition(dt, out Vector3 cameraPosition, out Quaternion cameraRotation);
	hud.UpdateStamina(player, dt);
	hud.UpdateStatusEffects(new List<StatusEffect>());

	if (frame % 50 == 0)
	{
		// Tameable.Command toggles this value between the player's name and empty. It starts
		// empty, so the mount waits until something commands it.
		bool following = mountObject.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow) == player.GetPlayerName();
		System.Console.WriteLine("t=" + Time.time.ToString("F1") + "s auto run " + (player.m_autoRun ? "on" : "off")
			+ ", stamina " + player.GetStamina().ToString("F1")
			+ ", HUD [" + string.Join(", ", hud.m_shownStatusEffects.Select(e => e.m_name)) + "]"
			+ ", message \"" + player.m_lastMessage + "\""
			+ ", mount " + (following ? "follows" : "waits"));
	}
}
