// Stand-in for the game's characters and its player: plain state that the host sets, and the calls
// that the plug-in patches doing the game's simple part of them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
	private static readonly List<Character> s_characters = new List<Character>();

	public string m_name = "";
	public bool m_tamed;
	public bool m_dead;
	public bool m_swimming;
	// Where the host stands the character.
	public bool m_groundContact;
	public Collider m_lastGroundCollider;
	public Vector3 m_currentVel;
	// The last message shown to the character.
	public string m_lastMessage;

	protected Vector3 m_lookDir = Vector3.forward;
	protected Quaternion m_lookYaw = Quaternion.identity;
	protected Vector3 m_moveDir;
	protected float m_lookTransitionTime;

	protected virtual void Awake()
	{
		s_characters.Add(this);
	}

	// Every live character; the list itself, as the game hands it.
	public static List<Character> GetAllCharacters() { return s_characters; }

	public bool IsDead() { return m_dead; }
	public bool IsTamed() { return m_tamed; }
	public bool IsSwimming() { return m_swimming; }
	public bool IsOnGround() { return m_groundContact; }
	public Collider GetLastGroundCollider() { return m_lastGroundCollider; }
	public Vector3 GetVelocity() { return m_currentVel; }
	public string GetHoverName() { return m_name; }

	public void Message(MessageHud.MessageType type, string msg)
	{
		m_lastMessage = msg;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public virtual float GetRunSpeedFactor() { return 1f; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public float GetJogSpeedFactor() { return 1f; }

	// Turns the body toward the look direction, at most turnSpeed degrees a second, and returns
	// the angle still to turn.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public float UpdateRotation(float turnSpeed, float dt)
	{
		float current = transform.rotation.eulerAngles.y;
		float delta = Mathf.DeltaAngle(current, Mathf.Atan2(m_lookDir.x, m_lookDir.z) * Mathf.Rad2Deg);
		float step = Mathf.Clamp(delta, -turnSpeed * dt, turnSpeed * dt);
		transform.rotation = Quaternion.Euler(0f, current + step, 0f);
		return Mathf.Abs(delta - step);
	}

	// No stand-in character asks for the body to turn with the camera.
	private bool AlwaysRotateCamera() { return false; }

	public void SetLookDir(Vector3 dir, float transitionTime)
	{
		m_lookDir = dir.normalized;
		m_lookYaw = Quaternion.Euler(0f, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 0f);
		m_lookTransitionTime = transitionTime;
	}
}

public class Player : Character
{
	public static Player m_localPlayer;

	public string m_playerName = "";
	public bool m_autoRun;
	public Transform m_eye;
	public float m_stamina = 100f;
	public float m_maxStamina = 100f;
	public float m_staminaRegen = 5f;
	public float m_staminaRegenTimeMultiplier = 1f;
	public float m_runStaminaDrain = 10f;
	public bool m_placeMode;
	// Sitting on something: a chair, a ship's helm or a saddle.
	public bool m_attached;
	public bool m_weaponLoaded;
	// The saddle being ridden, else null.
	public Sadle m_doodadController;

	private bool m_run;
	private List<MinorActionData> m_actionQueue = new List<MinorActionData>();
	private readonly SEMan m_seman = new SEMan();
	private readonly Skills m_skills = new Skills();
	private readonly Inventory m_inventory = new Inventory();

	public class MinorActionData
	{
		public enum ActionType { Equip, Unequip, Reload }

		public ActionType m_type;
		public ItemDrop.ItemData m_item;
		public string m_animation = "";
		public float m_time;
		public float m_duration;
	}

	protected override void Awake()
	{
		base.Awake();
		m_eye = new GameObject("Eye").transform;
		m_eye.parent = transform;
	}

	public string GetPlayerName() { return m_playerName; }
	public float GetStamina() { return m_stamina; }
	public float GetMaxStamina() { return m_maxStamina; }
	public bool InPlaceMode() { return m_placeMode; }
	public bool IsAttached() { return m_attached || m_doodadController != null; }
	public Sadle GetDoodadController() { return m_doodadController; }
	public SEMan GetSEMan() { return m_seman; }
	public Skills GetSkills() { return m_skills; }
	public Inventory GetInventory() { return m_inventory; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Update()
	{
		m_lookTransitionTime = Mathf.Max(0f, m_lookTransitionTime - Time.deltaTime);
	}

	// A press of autoRun toggles auto run; moving, jumping or attacking ends it. Riding, the controls
	// go to the saddle; on foot the move direction follows the input along the look, forward while
	// auto running.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
	{
		if (autoRun)
		{
			m_autoRun = !m_autoRun;
		}
		else if (movedir.magnitude > 0.1f || jump || attack || attackHold || secondaryAttack || secondaryAttackHold)
		{
			m_autoRun = false;
		}
		m_run = run;
		if (m_doodadController != null)
		{
			m_doodadController.ApplyControls(movedir, m_lookDir, run, m_skills.GetSkillFactor(Skills.SkillType.Ride));
			m_moveDir = Vector3.zero;
			return;
		}
		Vector3 forward = m_lookDir;
		forward.y = 0f;
		forward.Normalize();
		Vector3 right = Vector3.Cross(Vector3.up, forward);
		m_moveDir = m_autoRun ? forward : forward * movedir.z + right * movedir.x;
	}

	// Turns the look by the mouse's x, in degrees.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetMouseLook(Vector2 mouseLook)
	{
		m_lookYaw = Quaternion.Euler(0f, m_lookYaw.eulerAngles.y + mouseLook.x, 0f);
		m_lookDir = m_lookYaw * Vector3.forward;
	}

	// Regenerates stamina: faster the emptier the bar (by m_staminaRegenTimeMultiplier), scaled by
	// the status effects.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateStats(float dt)
	{
		float max = GetMaxStamina();
		float regen = m_staminaRegen * (1f + (1f - m_stamina / max) * m_staminaRegenTimeMultiplier);
		float multiplier = 1f;
		m_seman.ModifyStaminaRegen(ref multiplier);
		m_stamina = Mathf.Min(max, m_stamina + regen * multiplier * dt);
	}

	// Running spends stamina and cancels the queued actions.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool CheckRun(Vector3 moveDir, float dt)
	{
		if (!m_run || moveDir.magnitude < 0.1f || m_stamina <= 0f)
		{
			return false;
		}
		m_stamina = Mathf.Max(0f, m_stamina - m_runStaminaDrain * dt);
		ClearActionQueue();
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public override float GetRunSpeedFactor() { return base.GetRunSpeedFactor(); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void QueueEquipAction(ItemDrop.ItemData item)
	{
		m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item, m_animation = "equipping", m_duration = item.m_shared.m_equipDuration });
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void QueueUnequipAction(ItemDrop.ItemData item)
	{
		m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Unequip, m_item = item, m_animation = "equipping", m_duration = item.m_shared.m_equipDuration });
	}

	// Queues one reload for a weapon that needs it and isn't loaded.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
	{
		if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded
			|| m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload))
		{
			return;
		}
		m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_animation = "reload" });
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ClearActionQueue()
	{
		m_actionQueue.Clear();
	}
}

// The player's input handler; the plug-in sets its two private run flags.
public class PlayerController : MonoBehaviour
{
#pragma warning disable CS0169
	private bool m_run;
	private bool m_runPressedWhileStamina;
#pragma warning restore CS0169
}

public class MessageHud
{
	public enum MessageType { TopLeft = 1, Center = 2 }
}

public class SEMan
{
	public static readonly string s_statusEffectRested = "Rested";

	public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

	public bool HaveStatusEffect(string name) { return GetStatusEffect(name) != null; }

	public StatusEffect GetStatusEffect(string name) { return m_statusEffects.Find(e => e.name == name); }

	// Each effect adds what its regeneration multiplier has above 1.
	public void ModifyStaminaRegen(ref float staminaMultiplier)
	{
		foreach (StatusEffect effect in m_statusEffects)
		{
			if (effect is SE_Stats stats) { staminaMultiplier += stats.m_staminaRegenMultiplier - 1f; }
		}
	}
}

public class StatusEffect : ScriptableObject
{
	public string m_name = "";
	public Sprite m_icon;
	public bool m_isNew;
}

public class SE_Stats : StatusEffect
{
	public float m_staminaRegenMultiplier = 1f;
}

public class Skills
{
	public enum SkillType { None, Ride }

	// Levels from 0 to 100.
	public Dictionary<SkillType, float> m_skillLevels = new Dictionary<SkillType, float>();

	public float GetSkillFactor(SkillType skillType)
	{
		return m_skillLevels.TryGetValue(skillType, out float level) ? Mathf.Clamp01(level / 100f) : 0f;
	}
}

public class Attack
{
	public bool m_requiresReload;
}

public class ItemDrop : MonoBehaviour
{
	public class ItemData
	{
		public enum ItemType { None, OneHandedWeapon, Bow, Shield, Helmet, Ammo, Torch, TwoHandedWeapon, Tool, TwoHandedWeaponLeft }

		public class SharedData
		{
			public ItemType m_itemType;
			public Attack m_attack = new Attack();
			public string m_ammoType = "";
			public float m_equipDuration = 1f;
		}

		public SharedData m_shared = new SharedData();
	}
}

public class Inventory
{
	public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

	// An ammunition item of that type, else null.
	public ItemDrop.ItemData GetAmmoItem(string ammoName)
	{
		return m_inventory.Find(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == ammoName);
	}
}
