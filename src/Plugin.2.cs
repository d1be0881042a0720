/*
 * Turns the local player's unarmed horizontal and vertical attacks into a six-step combo. A
 * Harmony prefix on Attack.Start picks the next step from how long ago the last one landed. It
 * snapshots the attack's original fields once, swaps in an animation trigger the animator actually
 * has, and scales speed, damage, force, stagger, stamina, range and angle. The postfix then
 * records the step if Start succeeded or restores the snapshot if it failed. A kick on the sixth
 * step also schedules a full body spin, driven after UpdateRotation and in LateUpdate. The prefix
 * hands its step to the postfix through the static pendente field, so the two must run as a pair
 * on the same call.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BomDeMurro
{
    [BepInPlugin("renrivo.BomDeMurro", "Bom de Murro", "1.0.5")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Bound in Awake and read on each attack.
        /// </summary>
        public static ConfigEntry<bool> Ligado;
        public static ConfigEntry<float> Janela;
        public static ConfigEntry<float> Dano;
        public static ConfigEntry<float> Folego;

        /// <summary>
        /// Kept only so the static postfix can reach the plugin's logger.
        /// </summary>
        private static Plugin eu;
        /// <summary>
        /// Once set, the snapshot from the first qualifying attack is reused for every later one.
        /// Restaurar does nothing before that.
        /// </summary>
        private static bool guardado;
        private static float velBase, giroBase, danoBase, forcaBase, tomboBase, folegoBase, alcanceBase, arcoBase;
        private static int cadeiaBase, sorteioBase;
        private static string animBase;
        /// <summary>
        /// A value of -1 means no step has landed yet, so Proximo starts at the first step.
        /// </summary>
        private static int ultimo = -1;
        private static float ultima;
        /// <summary>
        /// Step index chosen by Antes for the current Start call. It is -1 whenever Antes left the
        /// attack alone, which tells Depois to skip.
        /// </summary>
        private static int pendente;
        private static string animUsada;

        /// <summary>
        /// Candidate triggers per step, in order of preference. Escolher takes the first one the
        /// animator has; if none match, the game's own animation stays.
        /// </summary>
        private static readonly string[][] AnimGolpe = new string[][]
        {
            new string[] { "unarmed_attack0" },
            new string[] { "unarmed_attack1", "knife_stab0" },
            new string[] { "swing_longsword1", "swing_longsword2", "swing_longsword0" },
            new string[] { "mace_secondary", "swing_sledge0" },
            new string[] { "unarmed_kick" },
            new string[] { "unarmed_kick" }
        };
        private static float giroComeca, giroDuracao;

        private static readonly string[] NomeGolpe = { "Leve", "Direto", "Cruzado", "Foguete", "Chute", "Chute giratorio" };
        /// <summary>
        /// Per-step multipliers indexed 0 to 5. Every table has six entries, matching NomeGolpe and
        /// the modulo 6 in Proximo.
        /// </summary>
        private static readonly float[] Vel = { 1.50f, 1.20f, 1.05f, 0.82f, 1.10f, 0.90f };
        private static readonly float[] DanoPasso = { 1.10f, 1.30f, 1.45f, 1.85f, 1.50f, 1.75f };
        private static readonly float[] Forca = { 0.60f, 1.00f, 1.25f, 1.70f, 1.35f, 1.90f };
        private static readonly float[] Tombo = { 0.70f, 1.00f, 1.35f, 1.65f, 1.30f, 2.00f };
        private static readonly float[] Custo = { 0.55f, 0.75f, 0.95f, 1.20f, 0.90f, 1.25f };
        private static readonly float[] Alcance = { 1.00f, 1.05f, 1.10f, 1.12f, 1.20f, 1.30f };
        private static readonly float[] Arco = { 0.80f, 1.00f, 1.35f, 1.10f, 1.20f, 2.40f };

        private void Awake()
        {
            eu = this;
            Ligado = Config.Bind("Geral", "Ligado", true, "Liga o combo desarmado so neste jogo. O servidor nao precisa do mod. Com arma na mao, nada muda. O personagem nao anda sozinho.");
            Janela = Config.Bind("Combo", "Janela", 1.6f, "Segundos para o proximo golpe continuar o combo. Passou disso, volta no leve.");
            Dano = Config.Bind("Combo", "Dano", 1f, "Multiplica o dano do combo. 1 e o padrao.");
            Folego = Config.Bind("Combo", "Folego", 1f, "Multiplica o gasto de folego. Menor gasta menos.");

            // This exact parameter list selects the Attack.Start overload that the prefix and
            // postfix attach to.
            System.Type[] args = new System.Type[] { typeof(Humanoid), typeof(Rigidbody), typeof(ZSyncAnimation), typeof(CharacterAnimEvent), typeof(VisEquipment), typeof(ItemDrop.ItemData), typeof(Attack), typeof(float), typeof(float) };
            var h = new Harmony("renrivo.BomDeMurro");
            h.Patch(
                AccessTools.Method(typeof(Attack), "Start", args),
                new HarmonyMethod(typeof(Plugin).GetMethod("Antes", BindingFlags.Static | BindingFlags.NonPublic)),
                new HarmonyMethod(typeof(Plugin).GetMethod("Depois", BindingFlags.Static | BindingFlags.NonPublic))
            );
            h.Patch(
                AccessTools.Method(typeof(Character), "UpdateRotation", new System.Type[] { typeof(float), typeof(float), typeof(bool) }),
                null,
                new HarmonyMethod(typeof(Plugin).GetMethod("DepoisRotacao", BindingFlags.Static | BindingFlags.NonPublic))
            );
        }

        private static void Antes(Attack __instance, Humanoid character, ZSyncAnimation zanim, ItemDrop.ItemData weapon)
        {
            // Cleared first so a value from an earlier call never reaches Depois.
            pendente = -1;
            animUsada = null;
            if (Ligado == null || !Ligado.Value) return;
            Player jogador = character as Player;
            if (jogador == null || Player.m_localPlayer != jogador) return;
            if (__instance.m_attackType != Attack.AttackType.Horizontal && __instance.m_attackType != Attack.AttackType.Vertical) return;
            ItemDrop.ItemData arma = weapon ?? jogador.GetCurrentWeapon();
            if (!EhPunho(jogador, arma)) return;

            // The snapshot is taken before the stamina check, so even a rejected swing can be the
            // one that fills it.
            Guardar(__instance);
            int golpe = Proximo();
            // If stamina is short for this step's scaled cost, pendente stays -1. The attack keeps
            // its current fields and the combo does not advance.
            if (!jogador.HaveStamina(CustoDo(golpe))) return;

            string anim = Escolher(zanim, golpe);
            if (anim != null)
            {
                __instance.m_attackAnimation = anim;
                // One chain level and no random variants leave the chosen trigger as the only
                // animation choice.
                __instance.m_attackChainLevels = 1;
                __instance.m_attackRandomAnimations = 0;
                animUsada = anim;
            }
            Aplicar(__instance, jogador, golpe);
            pendente = golpe;
        }

        private static void Depois(Attack __instance, bool __result)
        {
            if (pendente < 0) return;
            // Start failed, so the snapshot values go back onto the attack and the step is not
            // recorded.
            if (!__result)
            {
                Restaurar(__instance);
                pendente = -1;
                return;
            }
            ultimo = pendente;
            ultima = Time.time;
            // Spin only when step 5 actually got the kick trigger. It begins 0.20 s after the hit
            // and lasts 0.62 s.
            if (pendente == 5 && animUsada == "unarmed_kick")
            {
                giroDuracao = 0.62f;
                giroComeca = Time.time + 0.20f;
            }
            if (eu != null) eu.Logger.LogInfo("Golpe " + NomeGolpe[pendente] + " " + (animUsada == null ? "soco do jogo" : animUsada));
            pendente = -1;
        }

        // Roda o giro depois da virada normal e volta para LookYaw no final.
        private static void DepoisRotacao(Character __instance)
        {
            AplicarGiro();
        }

        private void LateUpdate()
        {
            AplicarGiro();
        }

        private static void AplicarGiro()
        {
            // A positive giroDuracao doubles as the flag that a spin is active.
            if (giroDuracao <= 0f) return;
            Player jogador = Player.m_localPlayer;
            if (jogador == null)
            {
                // Without a local player the spin is cancelled rather than left pending.
                giroDuracao = 0f;
                return;
            }
            if (Time.time < giroComeca) return;
            // Progress runs from 0 to 1. For example, 0.31 s after giroComeca gives t = 0.31 /
            // 0.62 = 0.5, which turns the body 180° from the look yaw.
            float t = (Time.time - giroComeca) / giroDuracao;
            Quaternion olhar = jogador.GetLookYaw();
            if (t >= 1f)
            {
                // At the end, both the transform and the rigidbody snap back to the look yaw so
                // the player faces where they aim.
                giroDuracao = 0f;
                jogador.transform.rotation = olhar;
                Rigidbody r1 = jogador.GetComponent<Rigidbody>();
                if (r1 != null) r1.rotation = olhar;
            }
            else
            {
                Quaternion g = olhar * Quaternion.Euler(0f, 360f * t, 0f);
                jogador.transform.rotation = g;
                Rigidbody r2 = jogador.GetComponent<Rigidbody>();
                if (r2 != null) r2.rotation = g;
            }
        }

        private static string Escolher(ZSyncAnimation zanim, int golpe)
        {
            // Returns null for a missing animator or an out-of-range step, which keeps the game's
            // animation.
            if (zanim == null || golpe < 0 || golpe >= AnimGolpe.Length) return null;
            string[] lista = AnimGolpe[golpe];
            for (int i = 0; i < lista.Length; i++)
            {
                if (zanim.HasParameter(lista[i], AnimatorControllerParameterType.Trigger)) return lista[i];
            }
            return null;
        }

        /// <summary>
        /// Counts as unarmed if the item is the player's unarmed item itself, shares its shared
        /// data, or has the same shared name.
        /// </summary>
        private static bool EhPunho(Player jogador, ItemDrop.ItemData arma)
        {
            if (jogador.m_unarmedWeapon == null || jogador.m_unarmedWeapon.m_itemData == null) return false;
            if (arma == null || arma.m_shared == null) return false;
            ItemDrop.ItemData soco = jogador.m_unarmedWeapon.m_itemData;
            if (arma == soco) return true;
            if (soco.m_shared == null) return false;
            if (arma.m_shared == soco.m_shared) return true;
            return arma.m_shared.m_name == soco.m_shared.m_name;
        }

        private static int Proximo()
        {
            float janela = Janela.Value;
            if (janela < 0.3f) janela = 0.3f;
            // With the 1.6 s default window, step 2 landed 1.0 s ago yields 3. The same step
            // landed 2.0 s ago yields 0. After step 5 the combo wraps to 0. The window is never
            // shorter than 0.3 s.
            if (ultimo < 0 || Time.time - ultima > janela) return 0;
            return (ultimo + 1) % 6;
        }

        private static float CustoDo(int golpe)
        {
            float gasto = Folego.Value;
            if (gasto < 0f) gasto = 0f;
            // Example: base stamina 10, step 3 (cost 1.20) and Folego 1 give 12. A negative Folego
            // is treated as 0, making the step free.
            return folegoBase * Custo[golpe] * gasto;
        }

        private static void Guardar(Attack ataque)
        {
            if (guardado) return;
            // Near-zero multipliers are stored as 1 so the scaling in Aplicar never multiplies by
            // zero. Stamina, range and angle are stored as they are.
            velBase = ataque.m_speedFactor; if (velBase < 0.05f) velBase = 1f;
            giroBase = ataque.m_speedFactorRotation; if (giroBase < 0.05f) giroBase = 1f;
            danoBase = ataque.m_damageMultiplier; if (danoBase < 0.05f) danoBase = 1f;
            forcaBase = ataque.m_forceMultiplier; if (forcaBase < 0.05f) forcaBase = 1f;
            tomboBase = ataque.m_staggerMultiplier; if (tomboBase < 0.05f) tomboBase = 1f;
            folegoBase = ataque.m_attackStamina;
            alcanceBase = ataque.m_attackRange;
            arcoBase = ataque.m_attackAngle;
            cadeiaBase = ataque.m_attackChainLevels;
            sorteioBase = ataque.m_attackRandomAnimations;
            animBase = ataque.m_attackAnimation;
            // An empty base animation falls back to the plain unarmed trigger name, used when
            // restoring.
            if (string.IsNullOrEmpty(animBase)) animBase = "unarmed_attack";
            guardado = true;
        }

        private static void Aplicar(Attack ataque, Player jogador, int golpe)
        {
            // Unarmed skill is mapped to 0..1. At level 50 on step 3 with base 1 and Dano 1,
            // damage becomes 1.85 × 1.225 ≈ 2.27 and speed becomes 0.82 × 1.05 ≈ 0.86.
            float skill = jogador.GetSkillLevel(Skills.SkillType.Unarmed) / 100f;
            if (skill < 0f) skill = 0f;
            if (skill > 1f) skill = 1f;
            float amp = Dano.Value;
            if (amp < 0f) amp = 0f;
            ataque.m_speedFactor = velBase * Vel[golpe] * (1f + (skill * 0.10f));
            ataque.m_speedFactorRotation = giroBase;
            ataque.m_damageMultiplier = danoBase * DanoPasso[golpe] * (1f + (skill * 0.45f)) * amp;
            ataque.m_forceMultiplier = forcaBase * Forca[golpe] * (1f + (skill * 0.15f));
            ataque.m_staggerMultiplier = tomboBase * Tombo[golpe];
            ataque.m_attackStamina = CustoDo(golpe);
            // Range and angle are scaled only when the base values exceed these small thresholds;
            // otherwise the attack's current values are left as they are.
            if (alcanceBase > 0.2f) ataque.m_attackRange = alcanceBase * Alcance[golpe];
            if (arcoBase > 1f) ataque.m_attackAngle = arcoBase * Arco[golpe];
        }

        private static void Restaurar(Attack ataque)
        {
            // Writes back the snapshot from Guardar, including the animation, chain and random
            // settings that Antes overrode.
            if (!guardado) return;
            ataque.m_attackAnimation = animBase;
            ataque.m_speedFactor = velBase;
            ataque.m_speedFactorRotation = giroBase;
            ataque.m_damageMultiplier = danoBase;
            ataque.m_forceMultiplier = forcaBase;
            ataque.m_staggerMultiplier = tomboBase;
            ataque.m_attackStamina = folegoBase;
            ataque.m_attackRange = alcanceBase;
            ataque.m_attackAngle = arcoBase;
            ataque.m_attackChainLevels = cadeiaBase;
            ataque.m_attackRandomAnimations = sorteioBase;
        }
    }
}
