// Stand-in for the game's screens, camera, input and audio manager: plain state that the host sets
// and the calls that the plug-in patches or asks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class Hud : MonoBehaviour
{
	public GuiBar m_staminaBar2Fast;
	// What the last UpdateStatusEffects was handed.
	public List<StatusEffect> m_shownStatusEffects = new List<StatusEffect>();

	// The bar's length is not modelled, only its colour, which the plug-in sets.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateStamina(Player player, float dt)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateStatusEffects(List<StatusEffect> statusEffects)
	{
		m_shownStatusEffects = statusEffects;
	}
}

public class GuiBar : MonoBehaviour
{
	// The colour the bar shows.
	public Color m_color = new Color(1f, 0.8f, 0f);
	private Color m_originalColor;

	private void Awake()
	{
		m_originalColor = m_color;
	}

	public void SetColor(Color color) { m_color = color; }

	public void ResetColor() { m_color = m_originalColor; }
}

public class GameCamera : MonoBehaviour
{
	public float m_distance = 4f;

	// Behind the local player's eye, looking where the eye looks.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
	{
		Transform eye = Player.m_localPlayer.m_eye;
		rot = eye.rotation;
		pos = eye.position - rot * Vector3.forward * m_distance;
	}
}

// The screens that take the keys answer whether they are open; the host opens them.
public class Chat
{
	public static Chat instance;
	public bool m_hasFocus;

	public bool HasFocus() { return m_hasFocus; }
}

public static class Console
{
	public static bool m_visible;

	public static bool IsVisible() { return m_visible; }
}

public static class TextInput
{
	public static bool m_visible;

	public static bool IsVisible() { return m_visible; }
}

public static class Menu
{
	public static bool m_visible;

	public static bool IsVisible() { return m_visible; }
}

public static class InventoryGui
{
	public static bool m_visible;

	public static bool IsVisible() { return m_visible; }
}

public static class Minimap
{
	public static bool m_open;

	public static bool IsOpen() { return m_open; }
}

public static class ZInput
{
	// Set by the host: the buttons that went down this frame.
	public static readonly HashSet<string> m_buttonsDown = new HashSet<string>();

	public static bool GetButtonDown(string name) { return m_buttonsDown.Contains(name); }
}

public class Localization
{
	public static Localization instance { get; } = new Localization();
	public string m_language = "English";

	public string GetSelectedLanguage() { return m_language; }
}

public class AudioMan
{
	public static AudioMan instance;
	public AudioMixer m_masterMixer;
}
