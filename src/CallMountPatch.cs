/*
 * Lets the local player press a configured key to whistle for the nearest tamed mount that has an
 * active, unridden saddle within a radius and make it follow them. The Harmony postfix on
 * Player.Update checks the key each frame, plays a 2D whistle decoded once from an embedded WAV
 * and cached, and picks the mount. It then sets two pieces of shared static state: the mount being
 * tracked, and a one-shot response due 1.1 s later. Every frame afterwards it advances both. The
 * response plays the mount's own sound once. Tracking ends the follow when the mount arrives or is
 * ridden, and is dropped if the mount dies or never starts following within 2 s.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DradaZa
{
    // Llama a la montura tameada y disponible mas cercana con la tecla configurada.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class CallMountPatch
    {
        // Tiempo durante el que esperamos a que la montura empiece
        // a seguir al jugador tras el comando.
        private const float CommandGraceTime = 2f;

        /// <summary>
        /// Mount being tracked after a call, and the time of that call; cleared on arrival,
        /// mounting, death or timeout.
        /// </summary>
        private static Tameable s_calledMount;
        private static float s_callTime;

        // Segundos que la montura tarda en iniciar su reaccion tras silbar.
        private const float ResponseDelay = 1.1f;
        /// <summary>
        /// One-shot response target, separate from s_calledMount so the sound still plays even if
        /// tracking already ended; due at s_responseTime.
        /// </summary>
        private static Character s_respondingMount;
        private static float s_responseTime;

        private const string WhistleResource =
            "DradaZa.whistle.wav";
        /// <summary>
        /// Cached decoded clip and a failure flag, so the resource is decoded at most once and a
        /// bad resource is not retried on every key press.
        /// </summary>
        private static AudioClip s_whistleClip;
        private static bool s_whistleLoadFailed;

        private static void Postfix(Player __instance)
        {
            // Player.Update runs for every Player instance, so only the local player's frame
            // drives input and the shared static state.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            if (Plugin.CallMountEnabled.Value
                && Input.GetKeyDown(Plugin.CallMountKey.Value)
                && CanUseKey(__instance))
            {
                PlayWhistle(__instance);
                CallNearestMount(__instance);
            }

            // These run every frame, not only on key press, so a pending response and tracking
            // keep advancing after the call.
            UpdateMountResponse();
            UpdateCalledMount(__instance);
        }

        private static void CallNearestMount(Player player)
        {
            Tameable nearest = null;
            // Starting the best distance at the radius means only mounts strictly closer than it
            // qualify; a radius of 0 or less finds nothing.
            float nearestDistance = Mathf.Max(
                0f, Plugin.CallMountRadius.Value);

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null
                    || character.IsDead()
                    || !character.IsTamed())
                {
                    continue;
                }

                Tameable tameable =
                    character.GetComponent<Tameable>();
                // Skips tamed creatures without a saddle, with the saddle object inactive, or with
                // someone already riding it.
                if (tameable == null
                    || tameable.m_saddle == null
                    || !tameable.m_saddle.gameObject.activeSelf
                    || tameable.m_saddle.HaveValidUser())
                {
                    continue;
                }

                float distance = Vector3.Distance(
                    character.transform.position, player.transform.position);
                if (distance < nearestDistance)
                {
                    nearest = tameable;
                    nearestDistance = distance;
                }
            }

            if (nearest == null)
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    Plugin.T("No hay ninguna montura cerca", "No mount nearby"));
                return;
            }

            // A new call replaces any previously tracked mount and restarts the 2 s grace window.
            s_calledMount = nearest;
            s_callTime = Time.time;

            s_respondingMount = nearest.GetComponent<Character>();
            // Example: a call at Time.time 10 schedules the mount's sound for 11.1.
            s_responseTime = Time.time + ResponseDelay;

            // Command is used here to start following and later, in UpdateCalledMount, to end it,
            // so it is only issued when the mount is not already following this player.
            if (!IsFollowing(nearest, player))
            {
                nearest.Command(player, false);
            }

            player.Message(
                MessageHud.MessageType.Center,
                nearest.GetHoverName()
                + Plugin.T(" viene en camino", " is on its way"));
        }

        // Silbido propio en un GameObject aparte que se destruye al
        // terminar el clip.
        private static void PlayWhistle(Player player)
        {
            float volume = Mathf.Clamp01(Plugin.CallMountSoundVolume.Value);
            // A configured volume of 0 or less skips the sound entirely and creates no GameObject.
            if (volume <= 0f)
            {
                return;
            }

            AudioClip clip = LoadWhistle();
            if (clip == null)
            {
                return;
            }

            GameObject source = new GameObject("MivorioCallMountWhistle")
            {
                transform =
                {
                    position = player.transform.position
                }
            };
            AudioSource audio = source.AddComponent<AudioSource>();
            audio.clip = clip;
            audio.volume = volume;
            audio.spatialBlend = 0f; // 2D: siempre se oye igual de fuerte.
            audio.outputAudioMixerGroup = GetSfxMixerGroup();
            audio.Play();
            // The extra 0.1 s keeps the object alive until the clip has fully played before it is
            // destroyed.
            UnityEngine.Object.Destroy(source, clip.length + 0.1f);
        }

        // Enruta al mezclador de efectos de Valheim para que el volumen
        // de SFX del config tambien afecte a este silbido.
        private static UnityEngine.Audio.AudioMixerGroup GetSfxMixerGroup()
        {
            UnityEngine.Audio.AudioMixer mixer = AudioMan.instance != null
                ? AudioMan.instance.m_masterMixer
                : null;
            if (mixer == null)
            {
                // With no AudioMan or mixer, a null group is returned and the AudioSource plays
                // without mixer routing.
                return null;
            }

            UnityEngine.Audio.AudioMixerGroup[] groups =
                mixer.FindMatchingGroups("SFX");
            return groups != null && groups.Length > 0
                ? groups[0]
                : null;
        }

        // Lee el WAV embebido (PCM16) y lo convierte en AudioClip de Unity.
        private static AudioClip LoadWhistle()
        {
            // After a failure this returns the still-null clip, so callers just skip the whistle.
            if (s_whistleClip != null || s_whistleLoadFailed)
            {
                return s_whistleClip;
            }

            try
            {
                byte[] bytes;
                using (System.IO.Stream stream =
                    typeof(CallMountPatch).Assembly.GetManifestResourceStream(
                        WhistleResource))
                using (System.IO.MemoryStream memory =
                    new System.IO.MemoryStream())
                {
                    // If the resource is missing, stream is null, so this throws and ends in the
                    // catch, which marks the load as failed.
                    stream.CopyTo(memory);
                    bytes = memory.ToArray();
                }

                // Channel count and sample rate are read from their fixed positions in the
                // canonical WAV header.
                int channels = BitConverter.ToInt16(bytes, 22);
                int sampleRate = BitConverter.ToInt32(bytes, 24);

                // Chunk scanning starts after the 12-byte RIFF header (RIFF tag, size, WAVE tag);
                // each chunk is a 4-byte id plus a 4-byte size, followed by its body.
                int offset = 12;
                while (offset + 8 <= bytes.Length)
                {
                    string chunk = System.Text.Encoding.ASCII.GetString(
                        bytes, offset, 4);
                    int size = BitConverter.ToInt32(bytes, offset + 4);

                    if (chunk == "data")
                    {
                        // The chunk size is capped at the bytes actually present, then halved
                        // because each PCM16 sample is 2 bytes. Example: 88200 bytes give 44100
                        // samples, which is 22050 frames in stereo.
                        int sampleCount = Mathf.Min(
                            size, bytes.Length - offset - 8) / 2;
                        float[] samples = new float[sampleCount];
                        for (int i = 0; i < sampleCount; i++)
                        {
                            // Dividing by 32768 maps signed 16-bit values into the float range
                            // Unity expects, -1 to just under 1.
                            samples[i] = BitConverter.ToInt16(
                                bytes, offset + 8 + i * 2) / 32768f;
                        }

                        s_whistleClip = AudioClip.Create(
                            "MivorioWhistle",
                            sampleCount / channels,
                            channels,
                            sampleRate,
                            false);
                        s_whistleClip.SetData(samples, 0);
                        // HideAndDontSave keeps the cached clip out of the scene and stops it
                        // being unloaded as an unused asset.
                        s_whistleClip.hideFlags = HideFlags.HideAndDontSave;
                        return s_whistleClip;
                    }

                    // Skips the 8-byte header plus the chunk body to reach the next chunk; if no
                    // data chunk is found, the loop ends and the load is marked failed.
                    offset += 8 + size;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    "[CallMount] No se pudo cargar el silbido: "
                    + exception.Message);
            }

            s_whistleLoadFailed = true;
            return null;
        }

        // Pasado el retardo, la montura reacciona con su sonido de reposo,
        // o si no tiene con el de alerta, o en ultimo caso con su
        // "petEffect". Los sonidos se crean sobre la montura en 3D y se
        // amplia su alcance para que se oigan desde el radio de llamada.
        private static void UpdateMountResponse()
        {
            if (s_respondingMount == null
                || Time.time < s_responseTime)
            {
                return;
            }

            if (!Plugin.MountRespondsToCall.Value)
            {
                s_respondingMount = null;
                return;
            }

            Character mount = s_respondingMount;
            // Cleared before playing, so the sound fires only once per call even if later steps
            // return early.
            s_respondingMount = null;

            if (mount.IsDead())
            {
                return;
            }

            BaseAI ai = mount.GetComponent<BaseAI>();
            Tameable tameable = mount.GetComponent<Tameable>();
            // The fallback order is idle sound, then alert effects, then the Tameable pet effect;
            // a mount with none of these stays silent.
            EffectList sounds = ai != null && ai.m_idleSound.HasEffects()
                ? ai.m_idleSound
                : ai != null && ai.m_alertedEffects.HasEffects()
                    ? ai.m_alertedEffects
                    : tameable != null
                        ? tameable.m_petEffect
                        : null;
            if (sounds == null)
            {
                return;
            }

            // The effects are parented to the mount, so the sound travels with it.
            GameObject[] instances = sounds.Create(
                mount.transform.position,
                mount.transform.rotation,
                mount.transform);

            if (instances == null)
            {
                return;
            }

            // Radio de llamada mas un pequeño margen.
            float maxDistance = Mathf.Max(0f, Plugin.CallMountRadius.Value)
                + 10f;

            foreach (GameObject instance in instances)
            {
                if (instance == null)
                {
                    continue;
                }

                foreach (AudioSource source
                    in instance.GetComponentsInChildren<AudioSource>())
                {
                    // Forces full 3D positioning and only ever raises the effect's audible range,
                    // never lowering a larger existing one.
                    source.spatialBlend = 1f;
                    if (source.maxDistance < maxDistance)
                    {
                        source.maxDistance = maxDistance;
                    }
                }
            }
        }

        private static void UpdateCalledMount(Player player)
        {
            if (s_calledMount == null)
            {
                return;
            }

            Character character =
                s_calledMount.GetComponent<Character>();
            if (character == null
                || character.IsDead()
                || player.IsDead())
            {
                s_calledMount = null;
                return;
            }

            bool mounted = player.GetDoodadController() is Sadle;
            bool following = IsFollowing(s_calledMount, player);

            // Tracking stops once the player rides any saddle, or if the mount still isn't
            // following 2 s after the call.
            if (mounted
                || (!following
                    && Time.time - s_callTime > CommandGraceTime))
            {
                if (mounted && following)
                {
                    // Tameable deja el follow abierto al montar.
                    s_calledMount.Command(player, false);
                }

                s_calledMount = null;
                return;
            }

            Vector3 offset = character.transform.position
                - player.transform.position;
            // Height is ignored, so a mount on a slope below or above the player still counts as
            // arrived.
            offset.y = 0f;

            // The arrival distance never drops below 3 m. Example: a configured 1 becomes 3, and
            // the follow is ended once the horizontal gap is 3 m or less.
            if (following
                && offset.magnitude
                    <= Mathf.Max(3f, Plugin.CallMountArriveDistance.Value))
            {
                s_calledMount.Command(player, false);
                s_calledMount = null;
            }
        }

        private static bool IsFollowing(
            Tameable tameable,
            Player player)
        {
            ZNetView view = tameable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            // Following is judged by the follow string stored in the mount's ZDO matching the
            // player's name; an invalid network view counts as not following.
            return view.GetZDO().GetString(
                ZDOVars.s_follow,
                string.Empty) == player.GetPlayerName();
        }

        private static bool CanUseKey(Player player)
        {
            // The key is ignored while dead, while riding a saddle, or while chat, console, text
            // input, menu, inventory or map has focus, so typing the key does not trigger a call.
            if (player.IsDead() || player.GetDoodadController() is Sadle)
            {
                return false;
            }

            return (Chat.instance == null || !Chat.instance.HasFocus())
                && !Console.IsVisible()
                && !TextInput.IsVisible()
                && !Menu.IsVisible()
                && !InventoryGui.IsVisible()
                && !Minimap.IsOpen();
        }
    }
}
