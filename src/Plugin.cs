/*
 * Turns the local player's unarmed attack into a six-step chain, where each step sets its own
 * animation, speed, damage, force, stagger, stamina cost, range and arc. A Harmony prefix on
 * Attack.Start copies the attack's base values once, picks the step from the previous one and from
 * how long the player has been idle, and writes that step's values onto the attack. The postfix
 * then records the step if the attack started, or puts the base values back if it did not.
 * LateUpdate tracks when attacking stops, which decides whether the next click continues the chain
 * or resets it, and bends the right leg during the final kick. A second prefix on
 * Character.RPC_Damage raises unarmed damage that one player deals to another player who has body
 * armor.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace BomDeMurro
{
    [BepInPlugin("renrivo.BomDeMurro", "Bom de Murro", "1.0.8")]
    // O combo desarmado vira uma cadeia de seis golpes.
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Ligado gates Antes, Janela feeds Folga, Dano scales damage in Aplicar, and Folego scales
        /// the cost in CustoDo.
        /// </summary>
        public static ConfigEntry < bool > Ligado;
        public static ConfigEntry < float > Janela;
        public static ConfigEntry < float > Dano;
        public static ConfigEntry < float > Folego;
        /// <summary>
        /// Kept so the static Harmony callbacks can reach this plugin's Logger.
        /// </summary>
        private static Plugin eu;
        /// <summary>
        /// Set once Guardar has copied the base values. Until then Restaurar does nothing.
        /// </summary>
        private static bool guardado;
        /// <summary>
        /// Copied from the first unarmed Attack seen. Every step is computed from these, not from
        /// the attack's current fields, so values that Aplicar already wrote onto a reused Attack
        /// never compound.
        /// </summary>
        private static float velBase, giroBase, danoBase, forcaBase, tomboBase;
        private static float folegoBase, alcanceBase, arcoBase;
        private static int cadeiaBase, sorteioBase;
        private static string animBase;
        // Qual foi o golpe que acabou de ir e em que segundo.
        private static int ultimo = - 1;
        /// <summary>
        /// Time.time of the last step that started. EmGolpe compares the elapsed time with
        /// DuracaoDo(ultimo).
        /// </summary>
        private static float ultima;
        // O golpe que foi montado neste Start, esperando o resultado.
        private static int pendente;
        // Animacao que foi montada neste Start.
        private static string animUsada;
        /// <summary>
        /// Each per-step table is indexed 0 to 5 by the step that Proximo returns and holds six
        /// entries. For animations, Escolher takes the first trigger in the list that the animator
        /// has.
        /// </summary>
        private static readonly string[][] AnimGolpe = new string[][]
        {
            new string[] { "unarmed_attack0" },
            new string[] { "unarmed_attack1", "knife_stab0" },
            // Cruzado: mesma animacao do golpe de espada.
            new string[] { "swing_longsword1", "swing_longsword2", "swing_longsword0" },
            new string[] { "mace_secondary", "swing_sledge0" },
            new string[] { "unarmed_kick" },
            new string[] { "unarmed_kick" }
        };
        private static readonly string[] NomeGolpe = new string[]
        {
            "Leve", "Direto", "Cruzado", "Foguete", "Chute", "Chute giratorio"
        };
        /// <summary>
        /// Multiplies base speed. DuracaoDo also uses it to estimate how long a step lasts.
        /// </summary>
        private static readonly float[] Vel = new float[]
        {
            1.50f, 1.20f, 1.05f, 0.82f, 1.10f, 0.90f
        };
        private static readonly float[] DanoPasso = new float[]
        {
            1.10f, 1.30f, 1.45f, 1.85f, 1.50f, 1.75f
        };
        private static readonly float[] Forca = new float[]
        {
            0.60f, 1.00f, 1.25f, 1.70f, 1.35f, 1.90f
        };
        private static readonly float[] Tombo = new float[]
        {
            0.70f, 1.00f, 1.35f, 1.65f, 1.30f, 2.00f
        };
        /// <summary>
        /// Multiplies the attack's base stamina in CustoDo.
        /// </summary>
        private static readonly float[] Custo = new float[]
        {
            0.55f, 0.75f, 0.95f, 1.20f, 0.90f, 1.25f
        };
        /// <summary>
        /// Aplicar applies the range and arc multipliers only when the base range is above 0.2 and
        /// the base angle is above 1.
        /// </summary>
        private static readonly float[] Alcance = new float[]
        {
            1.00f, 1.05f, 1.10f, 1.12f, 1.20f, 1.30f
        };
        private static readonly float[] Arco = new float[]
        {
            0.80f, 1.00f, 1.35f, 1.10f, 1.20f, 2.40f
        };
        // Giro da perna do chute giratorio.
        private static float giroComeca;
        /// <summary>
        /// A value above zero means a leg sweep is running. VarrerPerna sets it back to zero when
        /// the sweep ends.
        /// </summary>
        private static float giroDuracao;
        // Quando parou de atacar.
        // (-1 = ainda atacando ou nunca atacou)
        private static float ociosoDesde = - 1f;
        // Gatilhos de golpe que sao limpos antes do chute giratorio.
        private static readonly string[] GatilhosSoco = new string[]
        {
            "unarmed_attack", "unarmed_attack0", "unarmed_attack1", "unarmed_attack2",
            "swing_longsword0", "swing_longsword1", "swing_longsword2",
            "mace_secondary", "swing_sledge0", "knife_stab0"
        };
        private void Awake()
        {
            eu = this;
            Ligado = Config.Bind <bool>
                ("Geral", "Ligado", true, "Liga o combo desarmado so neste jogo. O servidor nao precisa do mod. Com arma na mao, nada muda. O personagem nao anda sozinho.");
            
            Janela = Config.Bind <float>
                ("Combo", "Janela", 0.22f, "Segundos de folga depois que o golpe acaba. Passou disso, o proximo clique volta no jab. Nao guarda o especial numa pausa.");
            
            Dano = Config.Bind <float>
                ("Combo", "Dano", 1f, "Multiplica o dano do combo. 1 e o padrao.");
            
            Folego = Config.Bind <float>
                  ("Combo", "Folego", 1f, "Multiplica o gasto de folego. Menor gasta menos.");
            // These types select the Attack.Start overload. Harmony binds the parameters of Antes
            // and Depois by name (__instance, __result, character, zanim, weapon), so renaming
            // them breaks the patch.
            System.Type[] args =
            {
                typeof(Humanoid), typeof(Rigidbody), typeof(ZSyncAnimation),
                typeof(CharacterAnimEvent), typeof(VisEquipment),
                typeof(ItemDrop.ItemData), typeof(Attack), typeof(float),
                typeof(float)
            };
            var h = new Harmony("renrivo.BomDeMurro");
            h.Patch(AccessTools.Method(typeof(Attack), "Start", args),
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod("Antes",
                BindingFlags.Static | BindingFlags.NonPublic)),
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod("Depois",
                BindingFlags.Static | BindingFlags.NonPublic)));
            
            // O dano do acerto e ajustado em Character.RPC_Damage na maquina que recebeu.
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage",
                new System.Type[] { typeof(long), typeof(HitData) }),
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod("DanoReal",
                BindingFlags.Static | BindingFlags.NonPublic)));
        }
        /// <summary>
        /// Runs on the machine that receives the hit. It acts only when a player target takes
        /// Unarmed damage from another player and has armor above zero. It computes sqrt(4 × damage
        /// × armor), or damage + armor when the armor is below half that value, and scales the hit
        /// up to it. It never lowers the damage.
        /// </summary>
        private static void DanoReal(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || !__instance.IsPlayer()) return;
            if (hit.m_skill != Skills.SkillType.Unarmed) return;
            Character quem = hit.GetAttacker();
            if (quem == null || !quem.IsPlayer() || quem == __instance) return;
            float bruto = hit.GetTotalDamage();
            if (bruto < 0.05f) return;
            float arm = __instance.GetBodyArmor();
            if (arm <= 0f) return;
            // Example: damage 10 and armor 10 give sqrt(400) = 20, and 10 is not below 10, so the
            // hit is scaled by 2. Damage 10 and armor 2 give 8.94, and 2 is below 4.47, so the
            // result becomes 12, a scale of 1.2.
            float final = (float)Math.Sqrt(bruto * arm * 4f);
           
            if (arm < final * 0.5f) final = bruto + arm;
            // So mexe se de fato ia somar mais, e nunca diminui o dano.
            if (final <= bruto) return;
            hit.m_damage.Modify(final / bruto);
        }
        private void LateUpdate()
        {
            // LateUpdate runs after the animator has posed the bones, so the leg offsets from
            // VarrerPerna sit on top of this frame's animation.
            MarcarPausa();
            VarrerPerna();
        }
        private static void Antes(Attack __instance, Humanoid character,
            ZSyncAnimation zanim, ItemDrop.ItemData weapon)
        {
            // Cleared on every call so that Depois acts only when this call actually rewrote the
            // attack.
            pendente = -1;
            animUsada = null;
            if (Ligado == null || !Ligado.Value) return;
            Player jogador = character as Player;
            if (jogador == null || Player.m_localPlayer != jogador) return;
            if (__instance.m_attackType != Attack.AttackType.Horizontal
                && __instance.m_attackType != Attack.AttackType.Vertical) return;
            ItemDrop.ItemData arma = weapon;
            // Some Start calls pass no weapon, so the player's current weapon is checked instead.
            if (arma == null) arma = jogador.GetCurrentWeapon();
            if (!EhPunho(jogador, arma)) return;
            // Guardar must run before CustoDo, which reads folegoBase.
            Guardar(__instance);
            int golpe = Proximo();
            // Se nao tem folego, nao faz mais nada. O jogo nao ia atacar mesmo.
            if (!jogador.HaveStamina(CustoDo(golpe))) return;
            string anim = Escolher(zanim, golpe);
            // With no matching trigger, the game's own animation stays, but the step's numbers are
            // still applied.
            if (anim != null)
            {
                __instance.m_attackAnimation = anim;
                __instance.m_attackChainLevels = 1;
                __instance.m_attackRandomAnimations = 0;
                animUsada = anim;
            }
            // Aplicar writes the stats whether or not a trigger was found, after any animation
            // fields above.
            Aplicar(__instance, jogador, golpe);
            pendente = golpe;
        }
        private static void Depois(Attack __instance, ZSyncAnimation zanim, bool __result)
        {
            if (pendente < 0) return;
            // The attack did not start, so the base values go back onto the Attack. The chain does
            // not advance.
            if (!__result)
            {
                // Nao tocou. Volta ao ataque original.
                Restaurar(__instance);
                pendente = -1;
                return;
            }
            ultimo = pendente;
            ultima = Time.time;
            // A fresh step counts as attacking, so MarcarPausa will stamp a new idle start only
            // after this step ends.
            ociosoDesde = -1f;
            // The sweep runs only when step 5 really got the kick trigger, not the game's default
            // animation.
            if (pendente == 5 && animUsada == "unarmed_kick")
            {
                giroDuracao = 0.72f;
                giroComeca = Time.time;
                CalarSoco(zanim);
            }
            if (eu != null)
                eu.Logger.LogInfo("Golpe " + NomeGolpe[pendente] + " "
                    + (animUsada ?? "soco do jogo"));
            pendente = -1;
        }
        /// <summary>
        /// Resets every punch or weapon trigger the animator declares, so a queued one cannot
        /// override the kick. It then fires the kick trigger and, when layer 0 has a state named
        /// unarmed_kick, cross-fades into it over 0.05 seconds.
        /// </summary>
        private static void CalarSoco(ZSyncAnimation zanim)
        {
            Player jogador = Player.m_localPlayer;
            if (jogador == null) return;
            Animator a = jogador.GetComponentInChildren<Animator>();
            if (a == null) return;
            for (int i = 0; i < GatilhosSoco.Length; i++)
            {
                if (zanim != null
                    && zanim.HasParameter(GatilhosSoco[i],
                    AnimatorControllerParameterType.Trigger))
                    a.ResetTrigger(GatilhosSoco[i]);
            }
            if (zanim != null) zanim.SetTrigger("unarmed_kick");
            int estadoChute = Animator.StringToHash("unarmed_kick");
            if (a.HasState(0, estadoChute)) a.CrossFadeInFixedTime(estadoChute, 0.05f, 0);
        }
        private static void VarrerPerna()
        {
            if (giroDuracao <= 0f) return;
            Player jogador = Player.m_localPlayer;
            if (jogador == null) { giroDuracao = 0f; return; }
            // t runs from 0 to 1 over giroDuracao. Reaching 1 ends the sweep, and a missing player
            // also ends it.
            float t = (Time.time - giroComeca) / giroDuracao;
            if (t >= 1f) { giroDuracao = 0f; return; }
            if (t < 0f) return;
            Animator a = jogador.GetComponentInChildren<Animator>();
            if (a == null) return;
            Transform coxa = a.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            if (coxa == null) return;
            // Suave na frente e na traseira, rapido no meio. A rampa tem que ser S.
            float k = t * t * (3f - 2f * t);
            float angulo = Mathf.Lerp(-70f, 200f, k);
            // Uma inclinada para o lado no meio da varrida da sensacao de peso.
            float inclinacao = Mathf.Sin(t * Mathf.PI) * 48f;
            // Both rotations are multiplied onto the bone's current rotation, so they act as
            // offsets from the pose the bone holds this frame.
            coxa.rotation = Quaternion.AngleAxis(angulo, Vector3.up)
                * Quaternion.AngleAxis(-inclinacao, jogador.transform.right) * coxa.rotation;
            Transform canela = a.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            if (canela != null)
            {
                // The knee opens from 75° to 6° along the same eased curve.
                float dobra = Mathf.Lerp(75f, 6f, k);
                canela.rotation = Quaternion.AngleAxis(-dobra, canela.right)
                    * canela.rotation;
            }
        }
        // Primeira animacao do golpe que o animador do jogo tem.
        private static string Escolher(ZSyncAnimation zanim, int golpe)
        {
            // Returns null for an out-of-range step or a missing zanim. Antes then keeps the
            // game's animation.
            if (zanim == null || golpe < 0 || golpe >= AnimGolpe.Length) return null;
            string[] opcoes = AnimGolpe[golpe];
            for (int i = 0; i < opcoes.Length; i++)
            {
                if (zanim.HasParameter(opcoes[i], AnimatorControllerParameterType.Trigger))
                    return opcoes[i];
            }
            return null;
        }
        /// <summary>
        /// Returns true only when the weapon is the player's unarmed item. The check is by
        /// reference first, then by the shared-data object, then by the shared name. It returns
        /// false when either item or its shared data is missing.
        /// </summary>
        private static bool EhPunho(Player jogador, ItemDrop.ItemData arma)
        {
            if (jogador.m_unarmedWeapon == null
                || jogador.m_unarmedWeapon.m_itemData == null) return false;
            if (arma == null || arma.m_shared == null) return false;
            ItemDrop.ItemData punho = jogador.m_unarmedWeapon.m_itemData;
            // Referencia, quando existe. Se nao, compara pelo shared ou pelo
            // nome do shared.
            if (arma == punho) return true;
            if (punho.m_shared == null) return false;
            return arma.m_shared == punho.m_shared || arma.m_shared.m_name == punho.m_shared.m_name;
        }
        /// <summary>
        /// Wraps from 5 back to 0. Example: after step 2, with ociosoDesde = 10.0, a click at 10.15
        /// and Folga 0.22 returns step 3. A click at 10.3 returns 0. While still attacking,
        /// ociosoDesde is -1 and the chain always advances.
        /// </summary>
        private static int Proximo()
        {
            if (ultimo < 0) return 0;
            if (ociosoDesde < 0f) return (ultimo + 1) % 6;
            if (Time.time - ociosoDesde <= Folga())
                return (ultimo + 1) % 6;
            return 0;
        }
        /// <summary>
        /// Clamps Janela to the range 0.08 to 0.45 seconds. The default 0.22 passes through
        /// unchanged.
        /// </summary>
        private static float Folga()
        {
            float v = Janela.Value;
            if (v > 0.45f) v = 0.45f;
            if (v < 0.08f) v = 0.08f;
            return v;
        }
        /// <summary>
        /// Called every frame. It holds ociosoDesde at -1 while a step is playing, and it stamps
        /// Time.time only on the first idle frame, so the idle start is not pushed forward.
        /// </summary>
        private static void MarcarPausa()
        {
            if (ultimo < 0)
            {
                ociosoDesde = -1f;
                return;
            }
            Player jogador = Player.m_localPlayer;
            if (jogador != null && EmGolpe(jogador)) ociosoDesde = -1f;
            else if (ociosoDesde < 0f) ociosoDesde = Time.time;
        }
        /// <summary>
        /// A step counts as playing until its estimated duration ends, or while animator layer 0's
        /// current state, or the state it is transitioning into, has the tag "attack".
        /// </summary>
        private static bool EmGolpe(Player jogador)
        {
            if (Time.time - ultima < DuracaoDo(ultimo)) return true;
            Animator a = jogador.GetComponentInChildren<Animator>();
            if (a == null) return false;
            if (TemTagAtaque(a.GetCurrentAnimatorStateInfo(0))) return true;
            if (a.IsInTransition(0) && TemTagAtaque(a.GetNextAnimatorStateInfo(0))) return true;
            return false;
        }
        private static bool TemTagAtaque(AnimatorStateInfo info)
        {
            return info.IsTag("attack");
        }
        /// <summary>
        /// A base of 0.72 seconds divided by the step's speed. Step 0 gives 0.48 s and step 3 gives
        /// about 0.88 s. An invalid step uses speed 1.
        /// </summary>
        private static float DuracaoDo(int golpe)
        {
            float vel = 1f;
            if (golpe >= 0 && golpe < Vel.Length) vel = Vel[golpe];
            // Menor que 0.2 faz DuracaoDo ficar enorme.
            if (vel < 0.2f) vel = 0.2f;
            return 0.72f / vel;
        }
        /// <summary>
        /// Example: a base stamina of 10 and Folego 1 give 12.5 for step 5. A negative Folego
        /// counts as 0, which makes the cost free.
        /// </summary>
        private static float CustoDo(int golpe)
        {
            float f = Folego.Value;
            if (f < 0f) f = 0f;
            return folegoBase * Custo[golpe] * f;
        }
        /// <summary>
        /// Runs only once per session. Every later call reuses this first snapshot.
        /// </summary>
        private static void Guardar(Attack ataque)
        {
            if (guardado) return;
            velBase = ataque.m_speedFactor;
            // Multipliers near zero are replaced by 1 so the step products are not wiped out. The
            // damage base is raised to at least 1.
            if (velBase < 0.05f) velBase = 1f;
            giroBase = ataque.m_speedFactorRotation;
            if (giroBase < 0.05f) giroBase = 1f;
            danoBase = ataque.m_damageMultiplier;
            if (danoBase<1f) danoBase = 1f;
            forcaBase = ataque.m_forceMultiplier;
            if (forcaBase < 0.05f) forcaBase = 1f;
            tomboBase = ataque.m_staggerMultiplier;
            if (tomboBase < 0.05f) tomboBase = 1f;
            folegoBase = ataque.m_attackStamina;
            alcanceBase = ataque.m_attackRange;
            arcoBase = ataque.m_attackAngle;
            cadeiaBase = ataque.m_attackChainLevels;
            sorteioBase = ataque.m_attackRandomAnimations;
            animBase = ataque.m_attackAnimation;
            if (string.IsNullOrEmpty(animBase))
                animBase = "unarmed_attack";
            guardado = true;
        }
        /// <summary>
        /// Skill is the Unarmed level divided by 100, clamped to 0 to 1. Example: at level 50, step
        /// 3 with Dano 1 gives a damage multiplier of 1 × 1.85 × 1.225 = 2.27. Speed then rises by
        /// 5%.
        /// </summary>
        private static void Aplicar(Attack ataque, Player jogador, int golpe)
        {
            float skill = jogador.GetSkillLevel(Skills.SkillType.Unarmed) / 100f;
            if (skill < 0f) skill = 0f;
            if (skill > 1f) skill = 1f;
            float amp = Dano.Value;
            if (amp < 0f) amp = 0f;
            ataque.m_speedFactor = velBase * Vel[golpe] * (1f + skill * 0.10f);
            ataque.m_speedFactorRotation = giroBase;
            ataque.m_damageMultiplier = danoBase * DanoPasso[golpe]
                * (1f + skill * 0.45f) * amp;
            ataque.m_forceMultiplier = forcaBase * Forca[golpe] * (1f + skill * 0.15f);
            ataque.m_staggerMultiplier = tomboBase * Tombo[golpe];
            // folego
            ataque.m_attackStamina = CustoDo(golpe);
            if (alcanceBase > 0.2f) ataque.m_attackRange = alcanceBase * Alcance[golpe];
            if (arcoBase > 1f) ataque.m_attackAngle = arcoBase * Arco[golpe];
        }
        /// <summary>
        /// Writes back every field that Antes and Aplicar may have changed, using the snapshot. It
        /// does nothing before the first snapshot.
        /// </summary>
        private static void Restaurar(Attack ataque)
        {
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
