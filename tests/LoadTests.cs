using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DradaZa.Tests;

public class LoadTests
{
	[Fact]
	public void LoadingBindsEverySettingLogsAndPatchesTheGame()
	{
		Plugin plugin = World.Plugin;
		World.NewPlayer(); // settings back at what loading bound, whichever test ran before

		// 35 settings in 7 sections; adding a setting changes these counts.
		Assert.Equal(35, plugin.Config.Entries.Count);
		Assert.Equal(7, plugin.Config.Entries.Keys.Select(k => k.Section).Distinct().Count());
		Assert.True(Plugin.EnhancedAutoRun.Value);
		Assert.Equal(KeyCode.LeftShift, Plugin.FollowRoadsModifier.Value);
		Assert.Equal(0.5f, Plugin.RoadRunStaminaMultiplier.Value);
		Assert.Equal(90f, Plugin.CallMountRadius.Value);
		Assert.Contains("DradaZa 1.1.0 cargado", World.LoadLog);

		// Every method patched under this Harmony ID, sorted by name; a new patch must be added to
		// the list below.
		string[] patched = Harmony.GetAllPatchedMethods()
			.Where(m => Harmony.GetPatchInfo(m).Owners.Contains("mivorio.sprintequip"))
			.Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
		Assert.Equal(new[]
		{
			"Character.GetJogSpeedFactor", "Character.GetRunSpeedFactor", "Character.UpdateRotation",
			"GameCamera.GetCameraPosition", "Hud.UpdateStamina", "Hud.UpdateStatusEffects",
			"Player.CheckRun", "Player.ClearActionQueue", "Player.GetRunSpeedFactor", "Player.QueueEquipAction",
			"Player.QueueUnequipAction", "Player.SetControls", "Player.SetMouseLook", "Player.Update",
			"Player.UpdateStats", "Player.UpdateWeaponLoading",
		}, patched);
	}
}
