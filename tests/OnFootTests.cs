using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DradaZa.Tests;

// Jobs 2, 3, 5 and 7: enhanced auto run, resuming the sprint, following paths on foot, free look.
public class OnFootTests
{
	private static Vector3 MoveDir(Player player) { return World.Get<Vector3>(player, "m_moveDir"); }

	private static float LookYaw(Player player)
	{
		// Yaw in (-180, 180], so a turn to the left reads negative: 350° gives -10.
		return Mathf.DeltaAngle(0f, World.Get<Quaternion>(player, "m_lookYaw").eulerAngles.y);
	}

	private static void Frames(Player player, float seconds)
	{
		// About seconds / Time.deltaTime frames; float rounding can add one more.
		for (float t = 0f; t < seconds; t += Time.deltaTime) { World.Frame(player); }
	}

	[Fact]
	public void AutoRunSurvivesStrafingBendsTheHeadingAndStopsOnBackOrAttack()
	{
		Player player = World.NewPlayer();
		World.Frame(player, autoRun: true);
		// Strafing right while auto running bends the heading 45° right instead of stopping:
		// (0.7071, 0, 0.7071).
		World.Frame(player, right: 1f);
		Assert.True(player.m_autoRun);
		Assert.Equal(new Vector3(0.7071f, 0f, 0.7071f), MoveDir(player));

		World.Frame(player, forward: -1f);
		Assert.False(player.m_autoRun);

		World.Frame(player, autoRun: true);
		// An attack in place mode does not stop auto run; outside it, it does.
		player.m_placeMode = true;
		World.Frame(player, attack: true);
		Assert.True(player.m_autoRun);
		player.m_placeMode = false;
		World.Frame(player, attack: true);
		Assert.False(player.m_autoRun);

		// Without enhanced auto run a strafe stops it.
		Plugin.EnhancedAutoRun.Value = false;
		World.Frame(player, autoRun: true);
		World.Frame(player, right: 1f);
		Assert.False(player.m_autoRun);
	}

	[Fact]
	public void TheAutoRunKeyStopsItAndHoldingTheKeyDoesNotRestartIt()
	{
		Player player = World.NewPlayer();
		World.Frame(player, autoRun: true);
		World.Frame(player);
		World.Frame(player, autoRun: true);
		Assert.False(player.m_autoRun);
		// The key held over two frames counts as one press, so auto run does not restart.
		World.Frame(player, autoRun: true);
		World.Frame(player, autoRun: true);
		Assert.False(player.m_autoRun);

		World.Frame(player);
		World.Frame(player, autoRun: true);
		Assert.True(player.m_autoRun);
	}

	[Fact]
	public void SprintResumesAfterExhaustionOnlyOnceTheBurstHasEnded()
	{
		Player player = World.NewPlayer();
		PlayerController controller = player.GetComponent<PlayerController>();
		World.Frame(player, run: true, autoRun: true);
		player.m_stamina = 0f;
		World.Frame(player, run: true);

		// 40 stamina is not enough to resume the sprint; 70 is.
		player.m_stamina = 40f;
		World.Frame(player, run: true);
		Assert.False(player.CheckRun(Vector3.forward, 0.1f));
		Assert.False(World.Get<bool>(controller, "m_run"));

		player.m_stamina = 70f;
		World.Frame(player);
		Assert.True(World.Get<bool>(controller, "m_run"));
		Assert.True(World.Get<bool>(controller, "m_runPressedWhileStamina"));
		World.Frame(player, run: true);
		Assert.True(player.CheckRun(Vector3.forward, 0.1f));
	}

	[Fact]
	public void FollowingAPathTurnsTheLookPausesForTheMouseAndLetsGoOffThePath()
	{
		Player player = World.NewPlayer();
		World.PaintPath(new Vector3(0f, 0f, -5f), new Vector3(0f, 0f, 30f));
		player.SetLookDir(Quaternion.Euler(0f, 30f, 0f) * Vector3.forward, 0f);
		Input.keysHeld.Add(KeyCode.LeftShift);
		World.Frame(player, autoRun: true);
		Input.keysHeld.Clear();
		Frames(player, 0.5f);
		Assert.True(player.m_autoRun);
		// The look starts 30° off the path and turns to within 20° of it in half a second.
		Assert.InRange(LookYaw(player), 0f, 20f);

		// Mouse input pauses the turn: the yaw is unchanged after 0.9 s and turning again within
		// another 0.3 s.
		World.Frame(player, mouseX: 10f);
		float paused = LookYaw(player);
		Frames(player, 0.9f);
		Assert.Equal(paused, LookYaw(player), 3);
		Frames(player, 0.3f);
		Assert.True(LookYaw(player) < paused - 1f);

		// Two metres past the end of the path, which still lies ahead.
		player.transform.position = new Vector3(0f, 0f, -7.5f);
		player.SetLookDir(Quaternion.Euler(0f, 40f, 0f) * Vector3.forward, 0f);
		Frames(player, 0.5f);
		// The path ahead still pulls the look; after 1.4 s it lets go and the yaw holds.
		Assert.True(LookYaw(player) < 35f);
		Frames(player, 0.9f);
		float released = LookYaw(player);
		Frames(player, 0.3f);
		Assert.Equal(released, LookYaw(player), 3);
	}

	[Fact]
	public void AtAnEvenForkThePathToTheRightIsTaken()
	{
		Player player = World.NewPlayer();
		World.PaintPath(new Vector3(-8f, 0f, 8f), Vector3.zero, new Vector3(8f, 0f, 8f));
		Input.keysHeld.Add(KeyCode.LeftShift);
		World.Frame(player, autoRun: true);
		Frames(player, 0.5f);
		// Positive yaw is to the right.
		Assert.True(LookYaw(player) > 5f);
	}

	[Fact]
	public void FreeLookHoldsBodyAndMovementAndReturnsTheLookOnRelease()
	{
		Player player = World.NewPlayer();
		Plugin.FreeLookReturnTime.Value = 0.5f;
		Input.keysHeld.Add(KeyCode.LeftAlt);
		World.Frame(player);
		World.Frame(player, mouseX: 90f);
		// Free look holds the body: even a full turn leaves its yaw at 0.
		player.UpdateRotation(360f, 1f);
		Assert.Equal(0f, player.transform.rotation.eulerAngles.y, 3);

		World.Frame(player, autoRun: true);
		World.Frame(player, mouseX: 45f);
		Assert.Equal(Vector3.forward, MoveDir(player));

		Input.keysHeld.Clear();
		World.Frame(player);
		Assert.Equal(Vector3.forward, World.Get<Vector3>(player, "m_lookDir"));
		// Releasing puts the look back on the movement direction, with the 0.5 s return time less
		// the one frame just run.
		Assert.Equal(0.5f - Time.deltaTime, World.Get<float>(player, "m_lookTransitionTime"), 4);
	}

	[Fact]
	public void FreeLookIsRefusedWhileAMenuIsOpen()
	{
		Player player = World.NewPlayer();
		Menu.m_visible = true;
		Input.keysHeld.Add(KeyCode.LeftAlt);
		World.Frame(player, mouseX: 90f);
		player.UpdateRotation(360f, 1f);
		// With a menu open Alt does nothing, so the body follows the 90° mouse turn.
		Assert.Equal(90f, player.transform.rotation.eulerAngles.y, 3);
	}
}
