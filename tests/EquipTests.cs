using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace DradaZa.Tests;

// Jobs 4, 14, 15 and 16: pausing the sprint to reload, equipping while sprinting, faster weapon
// equip, reloading only with ammo.
public class EquipTests
{
	private static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, string ammoType = "", bool reloads = false)
	{
		ItemDrop.ItemData item = new ItemDrop.ItemData();
		item.m_shared.m_itemType = type;
		item.m_shared.m_ammoType = ammoType;
		item.m_shared.m_attack.m_requiresReload = reloads;
		return item;
	}

	/// <summary>
	/// Reads the player's m_actionQueue field by name.
	/// </summary>
	private static List<Player.MinorActionData> Queue(Player player)
	{
		return World.Get<List<Player.MinorActionData>>(player, "m_actionQueue");
	}

	[Fact]
	public void RunningKeepsAQueuedEquipOrUnequipUnlessTurnedOff()
	{
		Player player = World.NewPlayer();
		ItemDrop.ItemData sword = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon);
		World.Frame(player, forward: 1f, run: true);
		player.QueueUnequipAction(sword);
		// A queued unequip does not stop the run, and the run leaves the queue alone.
		Assert.True(player.CheckRun(Vector3.forward, 0.1f));
		Assert.Single(Queue(player));

		// With the setting off, the run clears the queue.
		Plugin.EquipWhileSprinting.Value = false;
		player.CheckRun(Vector3.forward, 0.1f);
		Assert.Empty(Queue(player));
	}

	[Fact]
	public void AQueuedReloadHoldsOffTheRunAndRunningDoesNotClearIt()
	{
		Player player = World.NewPlayer();
		ItemDrop.ItemData crossbow = Item(ItemDrop.ItemData.ItemType.Bow, reloads: true);
		World.Frame(player, forward: 1f, run: true);
		player.UpdateWeaponLoading(crossbow, 0.02f);
		// The first check still runs; one frame later the queued reload holds the run off.
		Assert.True(player.CheckRun(Vector3.forward, 0.1f));
		Assert.Single(Queue(player));
		World.Frame(player, forward: 1f, run: true);
		Assert.False(player.CheckRun(Vector3.forward, 0.1f));

		// With pausing off, the run goes on and clears the queued reload.
		Plugin.PauseSprintToReload.Value = false;
		World.Frame(player, forward: 1f, run: true);
		Assert.True(player.CheckRun(Vector3.forward, 0.1f));
		Assert.Empty(Queue(player));
	}

	[Fact]
	public void WeaponsEquipInHalfTheTimeAndArmourInItsOwn()
	{
		Player player = World.NewPlayer();
		player.QueueEquipAction(Item(ItemDrop.ItemData.ItemType.OneHandedWeapon));
		player.QueueUnequipAction(Item(ItemDrop.ItemData.ItemType.Torch));
		player.QueueEquipAction(Item(ItemDrop.ItemData.ItemType.Helmet));
		// In queue order: the sword and the torch take 0.5 s, half the helmet's 1 s.
		Assert.Equal(new[] { 0.5f, 0.5f, 1f }, Queue(player).ConvertAll(a => a.m_duration));
	}

	[Fact]
	public void AWeaponReloadsOnlyWithItsAmmoInTheInventory()
	{
		Player player = World.NewPlayer();
		ItemDrop.ItemData crossbow = Item(ItemDrop.ItemData.ItemType.Bow, "bolts", true);
		player.UpdateWeaponLoading(crossbow, 0.02f);
		// The crossbow needs bolts and the inventory has none.
		Assert.Empty(Queue(player));

		// A weapon with no ammo type reloads without any check on the inventory.
		player.UpdateWeaponLoading(Item(ItemDrop.ItemData.ItemType.Bow, reloads: true), 0.02f);
		Assert.Single(Queue(player));

		Queue(player).Clear();
		player.GetInventory().m_inventory.Add(Item(ItemDrop.ItemData.ItemType.Ammo, "bolts"));
		player.UpdateWeaponLoading(crossbow, 0.02f);
		Assert.Single(Queue(player));
	}
}
