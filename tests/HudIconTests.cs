using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace DradaZa.Tests;

// Job 17: the auto-run and path icons in the HUD's status-effect list.
public class HudIconTests
{
	private static List<StatusEffect> Shown()
	{
		// A fresh Hud each call, so the list holds only what one update shows.
		Hud hud = new GameObject("Hud").AddComponent<Hud>();
		hud.UpdateStatusEffects(new List<StatusEffect>());
		return hud.m_shownStatusEffects;
	}

	private static Player PlayerBesideAPath()
	{
		Player player = World.NewPlayer();
		World.PaintPath(new Vector3(0f, 0f, -10f), new Vector3(0f, 0f, 10f));
		// 20 m beside a path along x = 0, so the player starts off it.
		player.transform.position = new Vector3(20f, 0f, 0f);
		return player;
	}

	[Fact]
	public void AutoRunShowsItsIconWhichChangesOnAPathWithThePathIconAfterIt()
	{
		Player player = PlayerBesideAPath();
		World.Frame(player, autoRun: true);
		StatusEffect plain = Assert.Single(Shown());
		Assert.Equal(("Auto Run", true), (plain.m_name, plain.m_isNew));
		plain.m_isNew = false;

		player.transform.position = Vector3.zero;
		List<StatusEffect> onPath = Shown();
		Assert.Equal(new[] { "Auto Run", "On path" }, onPath.ConvertAll(e => e.m_name));
		// On the path the auto-run icon is swapped for a new one that keeps its already-shown
		// state; only the path icon counts as new.
		Assert.NotSame(plain, onPath[0]);
		Assert.Equal((false, true), (onPath[0].m_isNew, onPath[1].m_isNew));
		Assert.Equal(32, onPath[1].m_icon.texture.width);

		player.transform.position = new Vector3(20f, 0f, 0f);
		// Off the path the icons linger: still shown after 0.4 s, gone by 0.6 s.
		Time.time += 0.4f;
		Assert.Equal(new[] { onPath[0], onPath[1] }, Shown());
		Time.time += 0.2f;
		Assert.Equal(new[] { plain }, Shown());
	}

	[Fact]
	public void FollowingAPathShowsItsOwnIconInSpanishAndTheSettingHidesTheAutoRunIcon()
	{
		Player player = PlayerBesideAPath();
		Localization.instance.m_language = "Spanish";
		player.transform.position = Vector3.zero;
		Input.keysHeld.Add(KeyCode.LeftShift);
		World.Frame(player, autoRun: true);
		List<StatusEffect> shown = Shown();
		Assert.Equal(new[] { "Siguiendo camino", "En sendero" }, shown.ConvertAll(e => e.m_name));
		Assert.True(shown[0].m_isNew);

		Plugin.ShowAutoRunIcon.Value = false;
		Assert.Equal(new[] { "En sendero" }, Shown().ConvertAll(e => e.m_name));
	}

	[Fact]
	public void WithoutEnhancedAutoRunThePathCombinationShowsThePlainIcon()
	{
		Player player = PlayerBesideAPath();
		Plugin.EnhancedAutoRun.Value = false;
		Input.keysHeld.Add(KeyCode.LeftShift);
		World.Frame(player, autoRun: true);
		Assert.Equal("Auto Run", Shown()[0].m_name);
	}
}
