using UnityEngine;
using Xunit;

namespace DradaZa.Tests;

// Jobs 8 to 11: the stamina burst, the burst bar colour, cheaper and faster running on paths.
public class StaminaAndPathTests
{
	private static float Regenerated(Player player, float stamina)
	{
		player.m_stamina = stamina;
		player.UpdateStats(0.1f);
		return player.m_stamina - stamina;
	}

	private static void Rest(Player player)
	{
		SE_Stats rested = ScriptableObject.CreateInstance<SE_Stats>();
		rested.name = SEMan.s_statusEffectRested;
		rested.m_staminaRegenMultiplier = 1.5f;
		player.GetSEMan().m_statusEffects.Add(rested);
	}

	[Fact]
	public void TheBurstRegeneratesFasterBelowHalfAndLeavesTheFieldsAsTheyWere()
	{
		Player player = World.NewPlayer();
		// Below half, one tick must gain more than eight times the gain at 90 %.
		Assert.True(Regenerated(player, 10f) > 8f * Regenerated(player, 90f));
		Assert.Equal(5f, player.m_staminaRegen);
		Assert.Equal(1f, player.m_staminaRegenTimeMultiplier);

		Plugin.StaminaBurstEnabled.Value = false;
		// With the burst off, a 0.1 s tick gains 5 x 1.9 x 0.1.
		Assert.Equal(5f * 1.9f * 0.1f, Regenerated(player, 10f), 4);
	}

	[Fact]
	public void RestedLengthensTheBurstWithoutMakingItStronger()
	{
		Player player = World.NewPlayer();
		Rest(player);
		// Full burst at 55 %: 5 x 4.8 with Rested's 1.5 taken out, then the game's own scaling.
		Assert.Equal(5f * 4.8f / 1.5f * 1.45f * 1.5f * 0.1f, Regenerated(player, 55f), 3);
	}

	[Fact]
	public void TheBurstFadesSmoothlyAndAZeroRangeSwitchesAtOnce()
	{
		Player player = World.NewPlayer();
		player.m_stamina = 57.5f;
		// 57.5 % sits halfway through the fade and gives half; 65 % is past it.
		Assert.Equal(0.5f, Plugin.GetAfterBurst(player), 3);
		player.m_stamina = 50.5f;
		Assert.InRange(Plugin.GetAfterBurst(player), 0.001f, 0.05f);
		player.m_stamina = 65f;
		Assert.Equal(1f, Plugin.GetAfterBurst(player));

		// With a zero fade range, just above 50 % already gives the full factor.
		Plugin.StaminaBurstFadeRange.Value = 0f;
		player.m_stamina = 50.5f;
		Assert.Equal(1f, Plugin.GetAfterBurst(player));
	}

	[Fact]
	public void TheBarIsTintedWhileStaminaRisesInTheBurstAndResetAfter()
	{
		Player player = World.NewPlayer();
		Hud hud = new GameObject("Hud").AddComponent<Hud>();
		GuiBar bar = hud.m_staminaBar2Fast = new GameObject("Bar").AddComponent<GuiBar>();
		Color original = bar.m_color;
		for (int frame = 0; frame < 20; frame++)
		{
			// The tint needs stamina rising, here 0.5 per frame.
			player.m_stamina = 20f + frame * 0.5f;
			hud.UpdateStamina(player, 0.02f);
		}
		Assert.Equal(Plugin.StaminaBurstBarColor.Value.g, bar.m_color.g, 3);

		// Stamina now holds still, so the bar goes back to its own colour.
		for (int frame = 0; frame < 30; frame++) { hud.UpdateStamina(player, 0.02f); }
		Assert.Equal((original.r, original.g, original.b), (bar.m_color.r, bar.m_color.g, bar.m_color.b));
	}

	[Fact]
	public void RunningOnAPathOrAPieceCostsHalfForTheLocalPlayerOnly()
	{
		Player player = World.NewPlayer();
		World.PaintPath(new Vector3(0f, 0f, -3f), new Vector3(0f, 0f, 3f));
		World.Frame(player, forward: 1f, run: true);
		player.CheckRun(Vector3.forward, 1f);
		// Drain is 10 per second; on a path it is halved to 5, yet the field stays 10.
		Assert.Equal(95f, player.m_stamina);
		Assert.Equal(10f, player.m_runStaminaDrain);

		player.transform.position = new Vector3(20f, 0f, 0f);
		player.CheckRun(Vector3.forward, 1f);
		Assert.Equal(85f, player.m_stamina);

		GameObject floor = new GameObject("Floor");
		floor.transform.parent = new GameObject("Piece").AddComponent<Piece>().transform;
		player.m_lastGroundCollider = floor.AddComponent<Collider>();
		player.CheckRun(Vector3.forward, 1f);
		Assert.Equal(80f, player.m_stamina);

		// Without a local player nothing is halved, so the full 10 is spent.
		Player.m_localPlayer = null;
		player.CheckRun(Vector3.forward, 1f);
		Assert.Equal(70f, player.m_stamina);
	}

	[Fact]
	public void OnAPathThePlayerAndTheRiddenMountRunFaster()
	{
		Player player = World.NewPlayer();
		World.PaintPath(new Vector3(0f, 0f, -3f), new Vector3(0f, 0f, 6f));
		Character ridden = World.NewMount("Lox", new Vector3(0f, 0f, 3f));
		Character other = World.NewMount("Wolf", new Vector3(0f, 0f, 5f));
		player.m_doodadController = ridden.GetComponent<Tameable>().m_saddle;
		Assert.Equal(1.1f, player.GetRunSpeedFactor(), 4);
		Assert.Equal(1.1f, ridden.GetRunSpeedFactor(), 4);
		Assert.Equal(1.1f, ridden.GetJogSpeedFactor(), 4);
		// A mount nobody rides keeps its normal speed on the path.
		Assert.Equal(1f, other.GetRunSpeedFactor());

		Rest(player);
		Assert.Equal(1.15f, player.GetRunSpeedFactor(), 4);
		Assert.Equal(1.15f, ridden.GetJogSpeedFactor(), 4);
	}
}
