using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace DradaZa.Tests;

// Jobs 6, 12 and 13, and free look riding: following paths on a mount, the steady camera, calling
// the mount.
public class MountTests
{
	/// <summary>
	/// The name of the player the mount follows; empty when it follows no one.
	/// </summary>
	private static string Follows(Character mount)
	{
		return mount.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow);
	}

	private static void PressCallKey(Player player)
	{
		// Down for one update only, so it counts as a single press.
		Input.keysDown.Add(KeyCode.Y);
		player.Update();
		Input.keysDown.Clear();
	}

	private static Sadle Ride(Player player, Character mount)
	{
		// Riding is modelled by making the mount's saddle the player's controller.
		return player.m_doodadController = mount.GetComponent<Tameable>().m_saddle;
	}

	[Fact]
	public void CallingWhistlesSendsTheNearestFreeMountWhichAnswersAndWaitsOnArrival()
	{
		Player player = World.NewPlayer();
		AudioMan.instance = new AudioMan { m_masterMixer = new AudioMixer() };
		AudioMan.instance.m_masterMixer.m_groups.Add(new AudioMixerGroup { name = "SFX" });
		// The Lox at 30 m is nearer than the horse at 60 m, so only it is sent.
		Character near = World.NewMount("Lox", new Vector3(30f, 0f, 0f));
		Character far = World.NewMount("Horse", new Vector3(0f, 0f, 60f));
		GameObject idle = new GameObject("sfx_lox_idle");
		idle.AddComponent<AudioSource>().maxDistance = 30f;
		near.GetComponent<BaseAI>().m_idleSound.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = idle } };

		PressCallKey(player);
		Assert.Equal("Lox is on its way", player.m_lastMessage);
		Assert.Equal("Drada", Follows(near));
		Assert.Equal("", Follows(far));
		AudioSource whistle = GameObject.Find("MivorioCallMountWhistle").GetComponent<AudioSource>();
		Assert.True(whistle.isPlaying);
		Assert.Equal("SFX", whistle.outputAudioMixerGroup.name);
		// The whistle is a mono clip made at 22050 Hz.
		Assert.Equal((1, 22050), (whistle.clip.channels, whistle.clip.frequency));

		// The answer comes between 1 s and 1.2 s after the whistle.
		Time.time += 1f;
		player.Update();
		Assert.Empty(near.gameObject.GetComponentsInChildren<AudioSource>());
		Time.time += 0.2f;
		player.Update();
		AudioSource answer = Assert.Single(near.gameObject.GetComponentsInChildren<AudioSource>());
		Assert.Equal((100f, 1f), (answer.maxDistance, answer.spatialBlend));

		// Within 4 m of the player the mount stops following and waits.
		near.transform.position = new Vector3(4f, 0f, 0f);
		player.Update();
		Assert.Equal("", Follows(near));
	}

	[Fact]
	public void MountingTheCalledMountEndsTheCall()
	{
		Player player = World.NewPlayer();
		Character mount = World.NewMount("Lox", new Vector3(30f, 0f, 0f));
		PressCallKey(player);
		Ride(player, mount);
		player.Update();
		Assert.Equal("", Follows(mount));
	}

	[Fact]
	public void NoMountNearbyWhenNoneInRangeIsFreeAndTheKeyIsRefusedRidingOrInAMenu()
	{
		Player player = World.NewPlayer();
		Localization.instance.m_language = "Spanish";
		// 95 m is outside the 90 m call radius.
		World.NewMount("Lox", new Vector3(95f, 0f, 0f));
		// An unsaddled mount cannot be called.
		World.NewMount("Wolf", new Vector3(10f, 0f, 0f)).GetComponent<Tameable>().m_saddle = null;
		// Ridden by someone else, so not free.
		Character ridden = World.NewMount("Horse", new Vector3(5f, 0f, 0f));
		Ride(new GameObject("Rider").AddComponent<Player>(), ridden);
		PressCallKey(player);
		Assert.Equal("No hay ninguna montura cerca", player.m_lastMessage);

		Character free = World.NewMount("Asksvin", new Vector3(8f, 0f, 0f));
		// Cleared so that the null below shows neither refused press sent a message.
		player.m_lastMessage = null;
		Menu.m_visible = true;
		PressCallKey(player);
		Menu.m_visible = false;
		Ride(player, ridden);
		PressCallKey(player);
		Assert.Null(player.m_lastMessage);
		Assert.Equal("", Follows(free));
	}

	[Fact]
	public void RidingFollowsThePathPushesAStoppedMountAndAPullBackEndsIt()
	{
		Player player = World.NewPlayer();
		World.PaintPath(new Vector3(0f, 0f, -5f), new Vector3(0f, 0f, 30f));
		Sadle saddle = Ride(player, World.NewMount("Lox", Vector3.zero));
		// Ride skill 50 is passed on to the saddle as 0.5.
		player.GetSkills().m_skillLevels[Skills.SkillType.Ride] = 50f;
		// Looking 30° off a path along z; the ride direction still ends within 10° of the path.
		player.SetLookDir(Quaternion.Euler(0f, 30f, 0f) * Vector3.forward, 0f);
		Input.keysHeld.Add(KeyCode.LeftShift);
		World.Frame(player, autoRun: true);
		Input.keysHeld.Clear();
		World.Frame(player);

		Assert.Equal(Sadle.Speed.Walk, World.Get<Sadle.Speed>(saddle, "m_speed"));
		// A stopped mount is pushed to walk while no speed change is requested.
		Assert.Equal(((int)Sadle.Speed.NoChange, 0.5f), (saddle.m_rideSpeed, saddle.m_rideSkill));
		Assert.InRange(Mathf.Atan2(saddle.m_rideDir.x, saddle.m_rideDir.z) * Mathf.Rad2Deg, -10f, 10f);

		// Pulling back ends the push and asks the mount to stop.
		World.Frame(player, forward: -1f);
		Assert.Equal((int)Sadle.Speed.Stop, saddle.m_rideSpeed);

		// Without enhanced auto run the path combination leaves the mount stopped.
		Plugin.EnhancedAutoRun.Value = false;
		Input.keysHeld.Add(KeyCode.LeftShift);
		World.Frame(player, autoRun: true);
		Assert.Equal(Sadle.Speed.Stop, World.Get<Sadle.Speed>(saddle, "m_speed"));
	}

	[Fact]
	public void FreeLookRidingSteersTheMountAlongTheHeldDirection()
	{
		Player player = World.NewPlayer();
		Sadle saddle = Ride(player, World.NewMount("Lox", Vector3.zero));
		Input.keysHeld.Add(KeyCode.LeftAlt);
		World.Frame(player);
		// The look turns 90° while the ride direction stays forward.
		World.Frame(player, mouseX: 90f);
		World.Frame(player);
		Assert.Equal(Vector3.forward, saddle.m_rideDir);
		Assert.Equal(90f, Mathf.Atan2(World.Get<Vector3>(player, "m_lookDir").x, World.Get<Vector3>(player, "m_lookDir").z) * Mathf.Rad2Deg, 2);
	}

	[Fact]
	public void RidingTheCameraStaysLevelAndItsHeightLagsASlope()
	{
		Player player = World.NewPlayer();
		GameCamera camera = new GameObject("Camera").AddComponent<GameCamera>();
		player.m_eye.rotation = Quaternion.Euler(10f, 30f, 20f);
		// On foot the eye's 20° roll reaches the camera.
		camera.GetCameraPosition(0.02f, out _, out Quaternion onFoot);
		Assert.Equal(20f, onFoot.eulerAngles.z, 2);

		Ride(player, World.NewMount("Lox", Vector3.zero));
		camera.GetCameraPosition(0.02f, out Vector3 before, out Quaternion riding);
		// Riding, the roll is flattened to 0 while the 30° yaw is kept.
		Assert.Equal(0f, Mathf.DeltaAngle(0f, riding.eulerAngles.z), 2);
		Assert.Equal(30f, riding.eulerAngles.y, 2);
		player.transform.position += Vector3.up;
		player.m_eye.position += Vector3.up;
		camera.GetCameraPosition(0.02f, out Vector3 after, out _);
		// A 1 m rise moves the camera up only 0.01 to 0.5 m in one 0.02 s step.
		Assert.InRange(after.y - before.y, 0.01f, 0.5f);
	}
}
