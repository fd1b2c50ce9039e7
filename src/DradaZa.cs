/*
 * Changes how Valheim's player regenerates stamina, spends stamina and speeds up on hoe paths, how
 * fast weapons are equipped, when reloading may start, and what the HUD shows. A BepInEx plugin
 * binds its settings in Awake and then applies every Harmony patch class in the assembly. Patches
 * around Player.UpdateStats and Player.CheckRun save fields in a prefix, change them only for the
 * game's own computation, and restore the saved values in the postfix. Other patches scale a
 * method's result or edit the HUD afterwards. Shared helpers keep the burst curve and path
 * detection the same across patches: Plugin.GetAfterBurst, GetBurstThreshold and IsRested, and
 * PlayerCheckRunRoadPatch.IsOnHoePath.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DradaZa
{
    // Mod para Valheim: auto run mejorado, cámara libre, opciones de montura y una
    // recarga de stamina con impulso: se recarga muy rápido hasta llegar a la mitad,
    // y de ahí en adelante baja gradualmente (ver PlayerUpdateStatsStaminaPatch).
    [BepInPlugin("mivorio.sprintequip", "DradaZa", PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Assigned from the plugin's Logger in Awake and exposed as static so the patch classes
        /// can write to the same log source.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // Valor de Player.m_staminaRegen (Player.cs: "m_staminaRegen = 5f") en el
        // juego sin modificar.
        public const float VanillaStaminaRegen = 5f;

        // Fuera del burst se usan los valores que el juego calcularía sin el mod,
        // incluido el multiplicador "Descansado". Dentro del burst se compensa el
        // multiplicador Descansado: se quita de la regeneración del burst el exceso
        // que aporta Descansado (ver compensación abajo).
        public static ConfigEntry<bool> EnhancedAutoRun;
        public static ConfigEntry<bool> AutoRunStopWithKey;
        public static ConfigEntry<bool> AutoRunResumeSprint;
        public static ConfigEntry<bool> PauseSprintToReload;
        public static ConfigEntry<bool> StopOnAttack;
        public static ConfigEntry<bool> ShowAutoRunIcon;
        public static ConfigEntry<bool> AutoRunFollowRoads;
        public static ConfigEntry<KeyCode> FollowRoadsModifier;
        public static ConfigEntry<bool> FreeLookEnabled;
        public static ConfigEntry<KeyCode> FreeLookKey;
        public static ConfigEntry<float> FreeLookReturnTime;
        public static ConfigEntry<bool> StaminaBurstEnabled;
        /// <summary>
        /// The stamina entries are read through .Value on every UpdateStats call. BaseRegen,
        /// BelowHalfMultiplier and AboveHalfMultiplier are clamped to at least zero where they are
        /// used.
        /// </summary>
        public static ConfigEntry<float> StaminaBaseRegen;
        public static ConfigEntry<float> StaminaTimeMultiplier;
        public static ConfigEntry<float> StaminaBelowHalfMultiplier;
        public static ConfigEntry<float> StaminaAboveHalfMultiplier;
        /// <summary>
        /// Clamped to the range 0 to 1 in GetBurstThreshold, so a value such as 1.3 behaves like 1.
        /// </summary>
        public static ConfigEntry<float> StaminaRestedBurstThreshold;
        /// <summary>
        /// Clamped in GetAfterBurst to at most 1 minus the threshold, so the fade never runs past a
        /// full bar.
        /// </summary>
        public static ConfigEntry<float> StaminaBurstFadeRange;
        public static ConfigEntry<bool> StaminaBurstBarColorEnabled;
        public static ConfigEntry<Color> StaminaBurstBarColor;

        /// <summary>
        /// The speed and drain multipliers in this group are clamped to at least zero when applied,
        /// so a negative value acts as 0 rather than reversing the effect.
        /// </summary>
        public static ConfigEntry<float> RoadRunStaminaMultiplier;
        public static ConfigEntry<float> HoePathRunSpeedMultiplier;
        public static ConfigEntry<float> RestedHoePathRunSpeedMultiplier;
        public static ConfigEntry<bool> MountHoePathSpeed;
        public static ConfigEntry<bool> ShowOnPathIcon;
        public static ConfigEntry<bool> MountStabilizeCamera;
        public static ConfigEntry<bool> CallMountEnabled;
        public static ConfigEntry<KeyCode> CallMountKey;
        public static ConfigEntry<float> CallMountRadius;
        public static ConfigEntry<float> CallMountArriveDistance;
        public static ConfigEntry<float> CallMountSoundVolume;
        public static ConfigEntry<bool> MountRespondsToCall;

        public static ConfigEntry<bool> EquipWhileSprinting;
        public static ConfigEntry<float> WeaponEquipTimeMultiplier;
        public static ConfigEntry<bool> ReloadOnlyWithAmmo;

        /// <summary>
        /// Binds every entry before calling PatchAll. The patch methods dereference these static
        /// ConfigEntry fields, so patching first would leave them null when the patched game
        /// methods run.
        /// </summary>
        private void Awake()
        {
            EnhancedAutoRun = Config.Bind("1 - Auto Run", "EnhancedAutoRun", true,
                "Auto run mejorado: no se corta al moverte de lado con A/D, saltar, esquivar, agacharte ni usar herramientas, sigue a la cámara y solo se detiene con S (o con su tecla, ver StopWithAutoRunKey). Si es false, el auto run funciona como en vanilla y se desactivan también las demás funciones de auto run de este mod (seguir caminos, retomar el sprint, etc.).");
            AutoRunStopWithKey = Config.Bind("1 - Auto Run", "StopWithAutoRunKey", true,
                "Volver a presionar la misma combinación (tecla de auto run, o modificador + tecla para el de caminos) detiene el auto run, además de S. La otra combinación cambia de modo sin detenerte.");
            AutoRunResumeSprint = Config.Bind("1 - Auto Run", "ResumeSprintAfterExhaustion", true,
                "Si te quedas sin stamina corriendo con el auto run, vuelves a correr automáticamente al terminar el impulso de recarga (o al 100% si StaminaBurstEnabled es false).");
            PauseSprintToReload = Config.Bind("1 - Auto Run", "PauseSprintToReload", true,
                "Al recargar la ballesta mientras corres, el sprint se pausa (sigues al trote) para que la recarga no se cancele, y se retoma solo al terminar.");
            StopOnAttack = Config.Bind("1 - Auto Run", "StopOnAttack", true,
                "Empezar cualquier ataque (con cualquier arma o herramienta, incluido tensar el arco o la ballesta) detiene el auto run. Colocar piezas en modo construcción y bloquear no lo detienen.");
            ShowAutoRunIcon = Config.Bind("1 - Auto Run", "ShowAutoRunIcon", true,
                "Muestra un ícono junto al minimapa mientras el auto run está activo (cambia sobre senderos y al seguir caminos).");
            AutoRunFollowRoads = Config.Bind("2 - Seguir caminos", "FollowRoads", true,
                "Auto run que sigue solo las curvas de los senderos hechos con la azada, a pie y montado. Se activa con FollowRoadsModifier + la tecla de auto run del juego. Mover el mouse a los lados o presionar A/D lo pausa 1 segundo. Requiere EnhancedAutoRun.");
            FollowRoadsModifier = Config.Bind("2 - Seguir caminos", "FollowRoadsModifier", KeyCode.LeftShift,
                "Mantén esta tecla y presiona la tecla de auto run del juego para activar el auto run siguiendo el camino. La tecla de auto run sola activa el auto run normal.");
            FreeLookEnabled = Config.Bind("3 - Camara libre", "FreeLookEnabled", true,
                "Permite mover la cámara libremente manteniendo FreeLookKey, a pie (con o sin auto run) y montado.");
            FreeLookKey = Config.Bind("3 - Camara libre", "FreeLookKey", KeyCode.LeftAlt,
                "Mantén esta tecla para mover la cámara libremente: el personaje sigue moviéndose hacia la dirección que tenía al presionarla. Al soltarla, la cámara vuelve al frente.");
            FreeLookReturnTime = Config.Bind("3 - Camara libre", "FreeLookReturnTime", 0f,
                "Segundos que tarda la cámara en volver al frente al soltar FreeLookKey. (0 = de inmediato)");
            StaminaBurstEnabled = Config.Bind("4 - Stamina", "StaminaBurstEnabled", true,
                "Impulso de recarga: la stamina se recarga mucho más rápido hasta la mitad de la barra y después baja suavemente a la velocidad vanilla. Si es false, la recarga es la del juego normal.");
            StaminaBaseRegen = Config.Bind("4 - Stamina", "BaseRegen", 8f,
                "Regeneración base de stamina durante el impulso (vanilla 5). Se multiplica además por BelowHalfMultiplier.");
            StaminaTimeMultiplier = Config.Bind("4 - Stamina", "TimeMultiplier", 1f,
                "Durante el impulso, multiplicador para Player.m_staminaRegenTimeMultiplier: la regeneración extra que se gana cuanto menos stamina te queda (vanilla 1).");
            StaminaBelowHalfMultiplier = Config.Bind("4 - Stamina", "BelowHalfMultiplier", 3f,
                "Fuerza del impulso: multiplicador cuando la stamina actual es <50% del máximo (o <RestedBurstThreshold descansado). (3.0 = 3x)");
            StaminaAboveHalfMultiplier = Config.Bind("4 - Stamina", "AboveHalfMultiplier", 1f,
                "Multiplicador de la recarga después del impulso (stamina >=50% del máximo). (1.0 = igual que vanilla)");
            StaminaRestedBurstThreshold = Config.Bind("4 - Stamina", "RestedBurstThreshold", 0.6f,
                "Con el efecto Descansado, el impulso dura hasta este % de stamina en vez del 50% (Descansado alarga el impulso, no lo hace más fuerte). (0.6 = 60%)");
            StaminaBurstFadeRange = Config.Bind("4 - Stamina", "BurstFadeRange", 0.15f,
                "Tramo (en % de stamina) después del final del impulso en el que la recarga baja gradualmente a la velocidad vanilla, para que el cambio no sea brusco. (0.15 = del 50% al 65%; 0 = cambio inmediato)");

            StaminaBurstBarColorEnabled = Config.Bind("4 - Stamina", "BurstBarColorEnabled", true,
                "La barra de stamina cambia a BurstBarColor durante el impulso y vuelve al amarillo a medida que el impulso se apaga.");
            StaminaBurstBarColor = Config.Bind("4 - Stamina", "BurstBarColor", new Color(0.45f, 0.9f, 0.3f),
                "Color de la barra de stamina durante el impulso de recarga.");

            RoadRunStaminaMultiplier = Config.Bind("5 - Senderos", "RoadRunStaminaMultiplier", 0.5f,
                "Multiplicador del gasto de stamina al correr sobre senderos hechos con la azada (tierra o pavimentados) o sobre construcciones. (0.5 = gasta la mitad, 1 = normal)");
            HoePathRunSpeedMultiplier = Config.Bind("5 - Senderos", "HoePathRunSpeedMultiplier", 1.1f,
                "Multiplicador de la velocidad al correr sobre senderos hechos con la azada. No aplica a construcciones. (1.1 = 10% más rápido, 1 = normal)");
            RestedHoePathRunSpeedMultiplier = Config.Bind("5 - Senderos", "RestedHoePathRunSpeedMultiplier", 1.15f,
                "Igual que HoePathRunSpeedMultiplier, pero con el efecto Descansado activo. (1.15 = 15% más rápido)");
            MountHoePathSpeed = Config.Bind("5 - Senderos", "MountHoePathSpeed", true,
                "La montura que estés montando también recibe el bonus de velocidad en senderos (los mismos porcentajes que tu personaje).");
            ShowOnPathIcon = Config.Bind("5 - Senderos", "ShowOnPathIcon", true,
                "Muestra el ícono \"En sendero\" junto al minimapa mientras pisas un sendero hecho con la azada, con o sin auto run.");
            MountStabilizeCamera = Config.Bind("6 - Montura", "StabilizeCamera", true,
                "Al ir montado, la cámara no se inclina con la montura y su altura se suaviza, para que los desniveles no la sacudan.");
            CallMountEnabled = Config.Bind("6 - Montura", "CallMountEnabled", true,
                "Permite llamar a la montura con CallMountKey.");
            CallMountKey = Config.Bind("6 - Montura", "CallMountKey", KeyCode.Y,
                "Tecla para llamar a la montura domesticada (con silla) más cercana: silbas y la montura viene hacia ti esquivando obstáculos (te sigue buscando si te mueves) y al llegar se queda quieta a tu lado.");
            CallMountRadius = Config.Bind("6 - Montura", "CallMountRadius", 90f,
                "Distancia máxima (en metros) para encontrar una montura al llamarla.");
            CallMountArriveDistance = Config.Bind("6 - Montura", "CallMountArriveDistance", 5f,
                "Distancia (en metros, desde el centro de la montura) a la que se considera que la montura llegó y se queda quieta. Súbela si las monturas grandes te empujan al llegar. (Mínimo útil: 3, porque el juego detiene a quien te sigue a 3 m)");
            CallMountSoundVolume = Config.Bind("6 - Montura", "CallMountSoundVolume", 0.25f,
                "Volumen del silbido al llamar a la montura (0 = sin sonido, 1 = máximo). También respeta el volumen de efectos del juego.");
            MountRespondsToCall = Config.Bind("6 - Montura", "MountRespondsToCall", true,
                "La montura responde al silbido con su propio sonido, que se oye desde donde está (más bajo cuanto más lejos).");
            EquipWhileSprinting = Config.Bind("7 - Equipo", "EquipWhileSprinting", true,
                "Permite equipar y guardar armas o herramientas mientras corres, sin que el sprint cancele la animación.");
            WeaponEquipTimeMultiplier = Config.Bind("7 - Equipo", "WeaponEquipTimeMultiplier", 0.5f,
                "Multiplicador del tiempo de equipar/guardar armas, escudos, herramientas y antorchas (la armadura no cambia). (0.5 = 50% más rápido, 1 = normal)");
            ReloadOnlyWithAmmo = Config.Bind("7 - Equipo", "ReloadOnlyWithAmmo", true,
                "La ballesta (y cualquier arma que se recargue) solo empieza a recargarse si tienes munición de su tipo en el inventario. En vanilla se recarga aunque no tengas virotes.");

            // Set before patching so anything that logs from a patch already has a log source.
            Log = Logger;
            Logger.LogInfo("DradaZa " + PluginVersion + " cargado");
            // Called with no arguments, PatchAll scans the calling assembly for [HarmonyPatch]
            // classes, which applies every patch class declared here.
            new Harmony("mivorio.sprintequip").PatchAll();
        }

        /// <summary>
        /// Returns the Spanish text only when Localization.instance exists and its selected
        /// language is "Spanish". Any other language, and any call made before the localization
        /// instance exists, gets the English text.
        /// </summary>
        public static string T(string spanish, string english)
        {
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Spanish" ? spanish : english;
        }

        /// <summary>
        /// Returns false when the player has no SEMan, so callers fall back to the non-Rested
        /// values.
        /// </summary>
        public static bool IsRested(Player player)
        {
            return player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested);
        }

        // 0 = impulso del jugador al máximo (recarga mucho); 1 = recarga de vanilla.
        public static float GetAfterBurst(Player player)
        {
            // Maps current stamina to the burst fade. With no Rested, threshold 0.5, range 0.15
            // and end 0.65: at 40% or 50% it returns 0, at 57.5% SmoothStep(0,1,0.5) gives 0.5,
            // and at 70% it returns 1. Both PlayerUpdateStatsStaminaPatch and the bar tint read
            // this value, so the regen change and the bar color follow the same curve.
            float max = player.GetMaxStamina();
            // A maximum of zero or less counts as an empty bar, which puts the player at full
            // burst instead of dividing by zero.
            float stamina = max > 0f ? player.GetStamina() / max : 0f;
            float threshold = GetBurstThreshold(player);
            // When range clamps to 0, end equals threshold, and any stamina above the threshold
            // returns 1 at the next check. The division at the end is therefore never reached with
            // a zero range.
            float range = Mathf.Clamp(StaminaBurstFadeRange.Value, 0f, 1f - threshold);
            float end = threshold + range;

            if (stamina <= threshold)
            {
                return 0f;
            }

            if (stamina >= end)
            {
                return 1f;
            }

            // SmoothStep eases both ends, so the regen rate has no sharp corner where the burst
            // ends or where the vanilla rate begins.
            return Mathf.SmoothStep(0f, 1f, (stamina - threshold) / range);
        }

        // El impulso termina al 50% normalmente, pero con Descansado dura hasta
        // StaminaRestedBurstThreshold. Descansado alarga el impulso en vez de subir su
        // fuerza: se compensa su multiplicador (ver GetRestedCompensation).
        public static float GetBurstThreshold(Player player)
        {
            if (!IsRested(player))
            {
                return 0.5f;
            }

            // Only Rested moves the threshold. For example, 0.6 lets the burst run up to 60% of
            // the bar.
            return Mathf.Clamp01(StaminaRestedBurstThreshold.Value);
        }
    }

    // Regenera stamina mucho más rápido hasta la mitad de la barra y después baja
    // suavemente a la velocidad vanilla. Ver Prefix/Postfix. Los valores originales
    // se restauran en el Postfix.
    [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
    public static class PlayerUpdateStatsStaminaPatch
    {
        // Harmony passes this struct from Prefix to Postfix by the __state name. It holds the two
        // fields exactly as they were before this frame's change.
        public struct SavedStamina
        {
            public float Regen;
            public float TimeMultiplier;
        }

        // The values are saved before the enabled check because Postfix always writes __state
        // back. Saving them first means a disabled burst restores the original values rather than
        // zeros.
        private static void Prefix(Player __instance, out SavedStamina __state)
        {
            __state = new SavedStamina
            {
                Regen = __instance.m_staminaRegen,
                TimeMultiplier = __instance.m_staminaRegenTimeMultiplier,
            };

            if (!Plugin.StaminaBurstEnabled.Value)
            {
                return;
            }

            // 0 means full burst and 1 means no burst. The two Lerp calls below blend between the
            // boosted rate and the post-burst rate using this value.
            float after = Plugin.GetAfterBurst(__instance);

            // Regeneración durante el impulso: BaseRegen/5 (=1.6 por defecto) por
            // BelowHalfMultiplier, quitando el exceso que aporta el multiplicador
            // Descansado. Fuera del impulso se usa AboveHalfMultiplier.
            float boosted = Mathf.Max(0f, Plugin.StaminaBaseRegen.Value)
                            / Plugin.VanillaStaminaRegen
                            * Mathf.Max(0f, Plugin.StaminaBelowHalfMultiplier.Value);
            // Used on its own once after reaches 1. At the default of 1 that leaves the saved
            // regen unchanged.
            float aboveHalf = Mathf.Max(0f, Plugin.StaminaAboveHalfMultiplier.Value);
            // Rested is compensated only while some burst remains. When after is 1, Lerp ignores
            // the boosted term, so the lookup is skipped.
            float restedComp = after < 1f ? GetRestedCompensation(__instance) : 1f;

            // The saved field is scaled, not a fixed 5. With the defaults, boosted is 8/5×3 = 4.8.
            // Without Rested and with a saved regen of 5, this gives 24 at after 0,
            // 5×Lerp(4.8,1,0.5) = 14.5 at after 0.5, and 5 at after 1.
            __instance.m_staminaRegen = __state.Regen * Mathf.Lerp(boosted * restedComp, aboveHalf, after);
            // With the default TimeMultiplier of 1, both Lerp ends are 1, so the field keeps its
            // saved value at every point of the curve.
            __instance.m_staminaRegenTimeMultiplier = __state.TimeMultiplier * Mathf.Lerp(Plugin.StaminaTimeMultiplier.Value, 1f, after);
        }

        // Fracción que queda del multiplicador total de regeneración
        // (SEMan.ModifyStaminaRegen) al quitarle el exceso que aporta Descansado.
        private static float GetRestedCompensation(Player player)
        {
            // Gives the factor that removes Rested's excess from the combined regen multiplier.
            // For example, if ModifyStaminaRegen yields 1.5 and Rested's own multiplier is 1.5,
            // the excess 0.5 leaves 1.0, and the method returns 1.0/1.5 ≈ 0.667. With another
            // effect bringing the total to 1.75, it returns 1.25/1.75 ≈ 0.714.
            SEMan seMan = player.GetSEMan();

            if (seMan == null)
            {
                return 1f;
            }

            SE_Stats rested = seMan.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Stats;

            // If Rested is missing, is not an SE_Stats, or does not raise regen, there is nothing
            // to remove and the factor stays 1.
            if (rested == null || rested.m_staminaRegenMultiplier <= 1f)
            {
                return 1f;
            }

            // Starting from 1 makes the result the combined multiplier of all active status
            // effects.
            float before = 1f;
            seMan.ModifyStaminaRegen(ref before);

            // Guards the division below against zero or negative totals.
            if (before <= 0f)
            {
                return 1f;
            }

            float excess = rested.m_staminaRegenMultiplier - 1f;
            // Clamped at zero so a large excess cannot produce a negative factor.
            float after = Mathf.Max(0f, before - excess);

            return after / before;
        }

        // Restoring here keeps the changed values inside UpdateStats. It also means the next
        // Prefix saves the unmodified base again. Without this step, each frame would multiply the
        // already boosted value.
        private static void Postfix(Player __instance, SavedStamina __state)
        {
            __instance.m_staminaRegen = __state.Regen;
            __instance.m_staminaRegenTimeMultiplier = __state.TimeMultiplier;
        }
    }

    // Gasta menos stamina al correr sobre senderos hechos con la azada (tierra o
    // pavimentados) o sobre construcciones: multiplica Player.m_runStaminaDrain por
    // RoadRunStaminaMultiplier mientras el jugador local pisa un camino. Se restaura
    // el valor original en el Postfix.
    [HarmonyPatch(typeof(Player), "CheckRun")]
    public static class PlayerCheckRunRoadPatch
    {
        /// <summary>
        /// A one-entry cache: the last ground collider seen and whether it belongs to a Piece. The
        /// parent search then runs only when the collider under the player changes.
        /// </summary>
        private static Collider s_lastGround;
        private static bool s_lastGroundIsPiece;

        private static void Prefix(Player __instance, out float __state)
        {
            // The drain is saved unconditionally, because Postfix restores it for every player,
            // including the ones this prefix leaves alone.
            __state = __instance.m_runStaminaDrain;

            // Only the local player standing on a road gets the reduced drain. Other players'
            // CheckRun calls keep the saved value.
            if (__instance != Player.m_localPlayer || !IsOnRoad(__instance))
            {
                return;
            }

            // For example, a drain of 10 with the default multiplier of 0.5 becomes 5 for this
            // CheckRun call only.
            __instance.m_runStaminaDrain = __state * Mathf.Max(0f, Plugin.RoadRunStaminaMultiplier.Value);
        }

        private static void Postfix(Player __instance, float __state)
        {
            __instance.m_runStaminaDrain = __state;
        }

        /// <summary>
        /// A road here is either any built Piece or hoe paint on terrain. Airborne players and
        /// players with no ground collider never count.
        /// </summary>
        private static bool IsOnRoad(Player player)
        {
            if (!player.IsOnGround())
            {
                return false;
            }

            Collider ground = player.GetLastGroundCollider();

            if (ground == null)
            {
                return false;
            }

            // La Piece se busca también en los padres del collider. Se guarda en
            // caché el resultado del último collider pisado.
            if (ground != s_lastGround)
            {
                s_lastGround = ground;
                // GetComponentInParent checks the collider's own GameObject and then its
                // ancestors, so colliders on child objects of a Piece still count.
                s_lastGroundIsPiece = ground.GetComponentInParent<Piece>() != null;
            }

            // The Piece check comes first, and the paint lookup runs only for non-piece ground.
            return s_lastGroundIsPiece || IsOnHoePath(player);
        }

        // El suelo bajo el personaje es un sendero de la azada si la pintura del
        // Heightmap (GetPaintMask) en ese punto tiene el canal rojo o el azul, y no
        // el verde.
        internal static bool IsOnHoePath(Character character)
        {
            // Takes a Character, not a Player, so the same test serves the rider, the mount, the
            // speed patches, the icons and IsOnRoad.
            if (!character.IsOnGround())
            {
                return false;
            }

            Collider ground = character.GetLastGroundCollider();

            if (ground == null)
            {
                return false;
            }

            // The Heightmap is looked up on the ground collider itself. A collider that is not
            // terrain gives null, which IsHoePaint treats as not a path.
            return IsHoePaint(ground.GetComponent<Heightmap>(), character.transform.position);
        }

        /// <summary>
        /// Finds the heightmap from a world position instead of a grounded character, so any point
        /// can be tested.
        /// </summary>
        internal static bool IsHoePathAt(Vector3 worldPos)
        {
            return IsHoePaint(Heightmap.FindHeightmap(worldPos), worldPos);
        }

        private static bool IsHoePaint(Heightmap heightmap, Vector3 worldPos)
        {
            if (heightmap == null)
            {
                return false;
            }

            // Any exception from GetPaintMask is swallowed and counted as not a path, so the
            // callers in patched game methods never see it.
            try
            {
                Color paint = heightmap.GetPaintMask(worldPos);
                // For example, paint (0.8, 0.1, 0.2) passes because red is over 0.5 and green is
                // under 0.5. Paint (0.8, 0.6, 0) fails on green.
                return (paint.r > 0.5f || paint.b > 0.5f) && paint.g < 0.5f;
            }
            catch
            {
                return false;
            }
        }
    }

    // Hace que equipar y guardar armas, escudos, antorchas y herramientas tarde
    // menos, sin tocar la armadura: después de Player.QueueEquipAction y
    // QueueUnequipAction multiplica la duración de la acción por
    // WeaponEquipTimeMultiplier, solo si la última acción de la cola es la de este
    // ítem y todavía no empezó (m_time 0).
    [HarmonyPatch]
    public static class FasterWeaponEquipPatch
    {
        /// <summary>
        /// One Postfix is applied to both methods. Harmony binds the item parameter by name, so
        /// both targets need a parameter called item.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), "QueueEquipAction");
            yield return AccessTools.Method(typeof(Player), "QueueUnequipAction");
        }

        private static void Postfix(Player __instance, ItemDrop.ItemData item)
        {
            if (item == null || !IsWeaponLike(item))
            {
                return;
            }

            // Gets the player's queued minor actions through ClearActionQueuePatch.ActionQueueRef.
            // A null or empty queue leaves nothing to adjust.
            List<Player.MinorActionData> queue = ClearActionQueuePatch.ActionQueueRef(__instance);

            if (queue == null || queue.Count == 0)
            {
                return;
            }

            // The newest entry is taken to be the one just queued. The check below confirms that
            // it refers to this item before changing it.
            Player.MinorActionData entry = queue[queue.Count - 1];

            // An entry with m_time above zero has already started running, so its duration is left
            // as is.
            if (entry == null || entry.m_item != item || entry.m_time > 0f)
            {
                return;
            }

            // For example, a 1.0 s equip with the default 0.5 becomes 0.5 s. A multiplier of 0
            // gives a zero-length action.
            entry.m_duration *= Mathf.Max(0f, Plugin.WeaponEquipTimeMultiplier.Value);
        }

        /// <summary>
        /// Seven item types count as weapon-like. All other types, including armor pieces, fall to
        /// default and keep their normal equip time.
        /// </summary>
        private static bool IsWeaponLike(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default:
                    return false;
            }
        }
    }

    // La ballesta (y cualquier arma que se recargue) solo empieza a recargarse si el
    // tipo de munición configurado está en el inventario: Inventory.GetAmmoItem
    // devuelve null si no hay ninguno, así que con ReloadOnlyWithAmmo se salta la
    // recarga en vez de recargar en seco.
    [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
    public static class ReloadOnlyWithAmmoPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original UpdateWeaponLoading for that call.
        /// Returning true runs it normally.
        /// </summary>
        private static bool Prefix(Player __instance, ItemDrop.ItemData weapon)
        {
            // Passes straight through when the option is off, when no weapon is given, or when the
            // weapon's attack does not require reload.
            if (!Plugin.ReloadOnlyWithAmmo.Value || weapon == null || !weapon.m_shared.m_attack.m_requiresReload)
            {
                return true;
            }

            string ammoType = weapon.m_shared.m_ammoType;

            // A weapon with no ammo type set is not gated.
            if (string.IsNullOrEmpty(ammoType))
            {
                return true;
            }

            Inventory inventory = __instance.GetInventory();
            // A missing inventory lets the original run. Otherwise, reloading may start only when
            // GetAmmoItem finds ammo of this type.
            return inventory == null || inventory.GetAmmoItem(ammoType) != null;
        }
    }

    // Marca para ClearActionQueuePatch que se está ejecutando Player.CheckRun.
    [HarmonyPatch(typeof(Player), "CheckRun")]
    public static class PlayerCheckRunReloadFlagPatch
    {
        /// <summary>
        /// Sets the flag for the duration of Player.CheckRun. Harmony runs this prefix next to the
        /// one in PlayerCheckRunRoadPatch on the same method.
        /// </summary>
        private static void Prefix()
        {
            ClearActionQueuePatch.s_inCheckRun = true;
        }

        /// <summary>
        /// Cleared after CheckRun so that code outside it sees the flag as false.
        /// </summary>
        private static void Postfix()
        {
            ClearActionQueuePatch.s_inCheckRun = false;
        }
    }

    // Velocidad extra al correr sobre senderos hechos con la azada, a pie (solo el
    // jugador local), con el multiplicador normal o el de Descansado.
    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    public static class PlayerRunSpeedHoePathPatch
    {
        /// <summary>
        /// The run factor is scaled only for the local player on hoe paint. For example, 1.0
        /// becomes 1.1, or 1.15 while Rested, with the defaults.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer || !PlayerCheckRunRoadPatch.IsOnHoePath(__instance))
            {
                return;
            }

            // Rested picks the separate multiplier. It replaces the normal one and is not stacked
            // with it.
            float mult = Plugin.IsRested(__instance) ? Plugin.RestedHoePathRunSpeedMultiplier.Value : Plugin.HoePathRunSpeedMultiplier.Value;
            __result *= Mathf.Max(0f, mult);
        }
    }

    // Velocidad extra sobre senderos hechos con la azada para la montura que monta el
    // jugador local (su Sadle), al correr y al trotar, con los mismos multiplicadores
    // que el personaje.
    [HarmonyPatch]
    public static class MountHoePathSpeedPatch
    {
        /// <summary>
        /// Targets the Character base methods, so every creature's run and jog factor passes
        /// through this Postfix. The guards below narrow it to the ridden mount.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), "GetRunSpeedFactor");
            yield return AccessTools.Method(typeof(Character), "GetJogSpeedFactor");
        }

        /// <summary>
        /// The local player is excluded here, so its own speed is changed only by
        /// PlayerRunSpeedHoePathPatch.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            Player local = Player.m_localPlayer;

            if (local == null || __instance == local || !Plugin.MountHoePathSpeed.Value)
            {
                return;
            }

            // The cast gives null when the player controls nothing or controls a doodad that is
            // not a Sadle.
            Sadle sadle = local.GetDoodadController() as Sadle;

            // Only the creature attached to the player's saddle is sped up. Other tamed animals
            // are unaffected.
            if (sadle == null || sadle.GetCharacter() != __instance)
            {
                return;
            }

            // Paint is checked under the mount's own position and ground collider, not the
            // rider's.
            if (!PlayerCheckRunRoadPatch.IsOnHoePath(__instance))
            {
                return;
            }

            // Rested is read from the rider, so the mount gets the same multiplier as the player
            // would.
            float mult = Plugin.IsRested(local) ? Plugin.RestedHoePathRunSpeedMultiplier.Value : Plugin.HoePathRunSpeedMultiplier.Value;

            __result *= Mathf.Max(0f, mult);
        }
    }

    // Tiñe la barra de stamina (m_staminaBar2Fast) con StaminaBurstBarColor mientras
    // se recarga durante el impulso, con intensidad (1 - GetAfterBurst). El tinte se
    // mantiene RegenHoldTime después de la última subida de stamina y se suaviza con
    // ColorFadeSpeed; se mezcla siempre a partir del color original de la barra
    // (m_originalColor), y al apagarse se restaura con ResetColor.
    [HarmonyPatch(typeof(Hud), "UpdateStamina")]
    public static class HudStaminaBurstBarColorPatch
    {
        /// <summary>
        /// Reads GuiBar's private m_originalColor. Blending from it every frame keeps the Lerp from
        /// compounding on a color that is already tinted.
        /// </summary>
        private static readonly AccessTools.FieldRef<GuiBar, Color> OriginalColorRef = AccessTools.FieldRefAccess<GuiBar, Color>("m_originalColor");

        /// <summary>
        /// The tint stays on for 0.25 s after the last frame in which stamina rose, so single
        /// frames without an increase do not drop it.
        /// </summary>
        private const float RegenHoldTime = 0.25f;
        /// <summary>
        /// Blend units per second. A full fade from 1 to 0 takes about 1/6 s.
        /// </summary>
        private const float ColorFadeSpeed = 6f;

        /// <summary>
        /// -1 means there is no previous sample, so the first frame after a reset cannot count as a
        /// rise.
        /// </summary>
        private static float s_lastStamina = -1f;
        private static GuiBar s_bar;
        private static float s_regenTimer;
        private static float s_blend;

        private static void Postfix(Hud __instance, Player player, float dt)
        {
            GuiBar bar = __instance.m_staminaBar2Fast;

            if (bar == null || player == null)
            {
                return;
            }

            // A different bar instance resets the timer and blend, so state from an old bar does
            // not carry over.
            if (bar != s_bar)
            {
                s_bar = bar;
                s_lastStamina = -1f;
                s_regenTimer = 0f;
                s_blend = 0f;
            }

            float stamina = player.GetStamina();

            if (s_lastStamina >= 0f && stamina > s_lastStamina)
            {
                s_regenTimer = RegenHoldTime;
            }
            else
            {
                // The timer may go below zero, since only its sign is tested.
                s_regenTimer -= dt;
            }

            s_lastStamina = stamina;

            // Intensity is 1 minus the burst fade. For example, after 0.5 gives half-strength
            // tint, and turning either option off drives the target to 0.
            float intensity = Plugin.StaminaBurstEnabled.Value && Plugin.StaminaBurstBarColorEnabled.Value ? 1f - Plugin.GetAfterBurst(player) : 0f;
            float target = s_regenTimer > 0f ? intensity : 0f;
            float prevBlend = s_blend;
            // MoveTowards limits the change per frame. At dt 0.016 the blend moves at most 0.096.
            s_blend = Mathf.MoveTowards(s_blend, target, ColorFadeSpeed * dt);

            // ResetColor runs only on the frame the blend first reaches zero, so an idle bar is
            // not reset every frame.
            if (s_blend <= 0f)
            {
                if (prevBlend > 0f)
                {
                    bar.ResetColor();
                }

                return;
            }

            bar.SetColor(Color.Lerp(OriginalColorRef(bar), Plugin.StaminaBurstBarColor.Value, s_blend));
        }
    }

    // Íconos junto al minimapa: uno para el modo de auto run activo (normal, sobre
    // sendero o siguiendo camino) y, con ShowOnPathIcon, otro mientras se pisa un
    // sendero hecho con la azada. Se insertan como StatusEffect al frente de la lista
    // que dibuja Hud.UpdateStatusEffects, marcados m_isNew al aparecer o cambiar de
    // modo.
    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    public static class HudAutoRunIconPatch
    {
        /// <summary>
        /// Manifest resource names looked up in this assembly. If one is not found, that icon's
        /// sprite is null and the icon is not shown.
        /// </summary>
        private const string AutoRunIconResource = "DradaZa.autorun.png";
        private const string FollowRoadIconResource = "DradaZa.autorun_road.png";
        private const string AutoRunOnPathIconResource = "DradaZa.autorun_path.png";
        private const string OnPathIconResource = "DradaZa.on_path.png";
        /// <summary>
        /// Seconds the path state lingers after leaving paint, so brief gaps between painted cells
        /// do not make the icons flicker.
        /// </summary>
        private const float OffPathGraceTime = 0.5f;

        /// <summary>
        /// Created lazily on first use and reused on every frame afterwards.
        /// </summary>
        private static StatusEffect s_autoRunEffect;
        private static StatusEffect s_autoRunOnPathEffect;
        private static StatusEffect s_followRoadEffect;
        private static StatusEffect s_onPathEffect;
        /// <summary>
        /// The auto-run icon from the previous frame, used to detect a change of mode.
        /// </summary>
        private static StatusEffect s_lastShown;
        /// <summary>
        /// Starting far in the past makes the first grace comparisons fail until a path is actually
        /// seen.
        /// </summary>
        private static float s_lastOnPathTime = -999f;
        private static float s_lastOnPathAnyTime = -999f;
        private static bool s_onPathWasShown;

        /// <summary>
        /// Runs before Hud.UpdateStatusEffects and inserts the entries into the list it receives,
        /// so they are drawn together with the player's real effects.
        /// </summary>
        private static void Prefix(List<StatusEffect> statusEffects)
        {
            StatusEffect shown = GetEffectToShow();

            if (shown != null)
            {
                // Switching between normal and on-path auto run keeps group 1, so the icon is not
                // re-flagged. Starting auto run, or switching to or from follow-road, does flag it
                // as new.
                if (GetModeGroup(shown) != GetModeGroup(s_lastShown))
                {
                    shown.m_isNew = true;
                }

                statusEffects.Insert(0, shown);
            }

            s_lastShown = shown;

            bool onPath = Plugin.ShowOnPathIcon.Value && IsOnPathNow();

            if (onPath)
            {
                StatusEffect onPathEffect = GetEffect(ref s_onPathEffect, OnPathIconResource, "MivorioOnPath", Plugin.T("En sendero", "On path"));

                if (onPathEffect != null)
                {
                    if (!s_onPathWasShown)
                    {
                        onPathEffect.m_isNew = true;
                    }

                    // The on-path icon goes directly after the auto-run icon when one was
                    // inserted, and first otherwise.
                    statusEffects.Insert(shown != null ? 1 : 0, onPathEffect);
                }
            }

            // Remembered so that m_isNew is set only on the frame the on-path icon appears.
            s_onPathWasShown = onPath;
        }

        private static bool IsOnPathNow()
        {
            Player player = Player.m_localPlayer;

            if (player == null)
            {
                return false;
            }

            Sadle sadle = player.GetDoodadController() as Sadle;
            // While riding, the mount's ground is tested. Otherwise the player's ground is tested.
            bool onPath = PlayerCheckRunRoadPatch.IsOnHoePath(sadle != null && sadle.GetCharacter() != null ? sadle.GetCharacter() : player);

            // Se sigue considerando en sendero OffPathGraceTime después de dejarlo.
            if (onPath)
            {
                s_lastOnPathAnyTime = Time.time;
            }

            // For example, if the path was last seen at 10.0 s, this still returns true at 10.4 s
            // and false at 10.6 s.
            return Time.time - s_lastOnPathAnyTime <= OffPathGraceTime;
        }

        // Devuelve el ícono del modo de auto run actual: siguiendo camino, auto run
        // sobre sendero (con OffPathGraceTime de gracia) o auto run normal.
        private static StatusEffect GetEffectToShow()
        {
            Player player = Player.m_localPlayer;

            if (player == null || !Plugin.ShowAutoRunIcon.Value)
            {
                return null;
            }

            // Follow-road has priority. It applies when MountRoadFollow.IsActive is set, or when
            // auto run is on with SetControlsPatch.s_followRoadsMode.
            if (MountRoadFollow.IsActive || (player.m_autoRun && SetControlsPatch.s_followRoadsMode))
            {
                return GetEffect(ref s_followRoadEffect, FollowRoadIconResource, "MivorioAutoRunRoad", Plugin.T("Siguiendo camino", "Following path"));
            }

            if (player.m_autoRun)
            {
                if (PlayerCheckRunRoadPatch.IsOnHoePath(player))
                {
                    // This timestamp is separate from s_lastOnPathAnyTime and is updated only
                    // while auto running.
                    s_lastOnPathTime = Time.time;
                }

                if (Time.time - s_lastOnPathTime <= OffPathGraceTime)
                {
                    return GetEffect(ref s_autoRunOnPathEffect, AutoRunOnPathIconResource, "MivorioAutoRunPath", "Auto Run");
                }

                return GetEffect(ref s_autoRunEffect, AutoRunIconResource, "MivorioAutoRun", "Auto Run");
            }

            return null;
        }

        /// <summary>
        /// Returns 0 for no icon, 2 for follow-road and 1 for either of the other auto-run icons.
        /// </summary>
        private static int GetModeGroup(StatusEffect effect)
        {
            if (effect == null)
            {
                return 0;
            }

            if (effect == s_followRoadEffect)
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// A cached effect has its name refreshed on every call, so a change of language shows up.
        /// A failed load leaves the cache null, and the next call tries again.
        /// </summary>
        private static StatusEffect GetEffect(ref StatusEffect cached, string resource, string id, string displayName)
        {
            if (cached != null)
            {
                cached.m_name = displayName;
                return cached;
            }

            Sprite sprite = LoadSprite(resource);

            if (sprite == null)
            {
                return null;
            }

            // A bare StatusEffect used only to carry a name and icon. HideAndDontSave keeps it out
            // of the hierarchy and saved scenes, and stops Resources.UnloadUnusedAssets from
            // unloading it.
            cached = ScriptableObject.CreateInstance<StatusEffect>();
            cached.name = id;
            cached.m_name = displayName;
            cached.m_icon = sprite;
            cached.m_isNew = false;
            cached.hideFlags = HideFlags.HideAndDontSave;

            return cached;
        }

        /// <summary>
        /// Copies the embedded resource into a byte array, decodes it with
        /// ImageConversion.LoadImage, and wraps the full texture in a centered Sprite. It returns
        /// null if the resource is missing or the decode fails.
        /// </summary>
        private static Sprite LoadSprite(string resource)
        {
            Assembly assembly = typeof(HudAutoRunIconPatch).Assembly;

            using (System.IO.Stream stream = assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return null;
                }

                byte[] bytes;

                using (System.IO.MemoryStream buffer = new System.IO.MemoryStream())
                {
                    stream.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }

                // The 2×2 size is a placeholder, because LoadImage resizes the texture to the
                // decoded image. Mipmaps are requested so that trilinear filtering has levels to
                // blend.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);

                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    return null;
                }

                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Trilinear;
                texture.hideFlags = HideFlags.HideAndDontSave;

                // The rect covers the whole decoded texture, and the (0.5, 0.5) pivot centers the
                // sprite.
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                sprite.hideFlags = HideFlags.HideAndDontSave;

                return sprite;
            }
        }
    }
}
