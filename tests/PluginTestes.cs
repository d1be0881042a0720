// Um teste curto para cada trabalho do plug-in, carregado uma vez como o carregador faz, com o
// tempo andando pelos quadros do motor e os ataques e golpes entrando como o jogo os da.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BomDeMurro;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class Carga
{
    public Carga()
    {
        // A ConfigFile reads any existing .cfg before binding. Deleting the folder first makes the
        // file checked by the first test hold only the defaults written in this run.
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        Jogo.Carregar();
    }
}

public class PluginTestes : IClassFixture<Carga>
{
    private static readonly string[] Cadeia =
    {
        "Golpe Leve unarmed_attack0", "Golpe Direto unarmed_attack1", "Golpe Cruzado swing_longsword1",
        "Golpe Foguete mace_secondary", "Golpe Chute unarmed_kick", "Golpe Chute giratorio unarmed_kick",
        "Golpe Leve unarmed_attack0"
    };
    private readonly Player eu;

    // Cada teste comeca com os ajustes padrao, um jogador local novo e a cadeia caducada.
    public PluginTestes(Carga carga)
    {
        // These settings are static, so a test that changes them would leave them changed for the
        // next test. They are set back here to the same defaults the .cfg test expects. Setting
        // Value doesn't rewrite the stub's file, so that test still reads the defaults.
        Plugin.Ligado.Value = true;
        Plugin.Janela.Value = 0.22f;
        Plugin.Dano.Value = 1f;
        Plugin.Folego.Value = 1f;
        eu = Local(Jogo.Gatilhos);
        // Two seconds is far past a state length plus the largest window (0.6 + 0.45 s), so the
        // first click of every test lands on Leve.
        Jogo.RodarAte(Time.time + 2f);
    }

    private static Player Local(params string[] gatilhos)
    {
        // Replacing the static local player makes the previous eu count as another player for the
        // rest of that test.
        Player.m_localPlayer = Jogo.CriarJogador(gatilhos);
        return Player.m_localPlayer;
    }

    // Espera estes segundos e clica no ataque desarmado.
    private Attack Clicar(float depois, Humanoid quem = null)
    {
        Jogo.RodarAte(Time.time + depois);
        Attack a = Jogo.Soco();
        Jogo.Atacar(quem ?? eu, a);
        return a;
    }

    // As linhas do log do plug-in durante a acao.
    private static string[] Log(Action acao)
    {
        // The stub log writes to Console.Out, so swapping the writer captures the plug-in's lines.
        // The finally puts the old writer back even when an assertion throws.
        TextWriter antes = Console.Out;
        StringWriter saida = new StringWriter();
        Console.SetOut(saida);
        try { acao(); }
        finally { Console.SetOut(antes); }
        // Trim also drops the '\r' left when Windows line ends are split on '\n'. After the prefix
        // is stripped, a line reads like "Golpe Direto unarmed_attack1".
        return saida.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Replace("[Info   :Bom de Murro] ", "").Trim()).ToArray();
    }

    private static string Valores(Attack a)
    {
        return string.Join(" ", a.m_attackType, a.m_attackAnimation, a.m_attackChainLevels,
            a.m_attackRandomAnimations, a.m_speedFactor, a.m_speedFactorRotation, a.m_damageMultiplier,
            a.m_forceMultiplier, a.m_staggerMultiplier, a.m_attackStamina, a.m_attackRange, a.m_attackAngle);
    }

    private static HitData Acertar(Character alvo, Character atacante, float armadura, float dano,
        Skills.SkillType skill = Skills.SkillType.Unarmed)
    {
        alvo.m_bodyArmor = armadura;
        // Health is reset to 100 before each hit, so 100 minus GetHealth() is the loss from this
        // hit alone.
        alvo.SetHealth(100f);
        HitData hit = new HitData { m_skill = skill };
        hit.m_damage.m_blunt = dano;
        hit.SetAttacker(atacante);
        alvo.RPC_Damage(0L, hit);
        return hit;
    }

    [Fact]
    public void Carga_grava_os_quatro_ajustes_padrao_e_muda_o_soco()
    {
        string cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "renrivo.BomDeMurro.cfg"));
        foreach (string linha in new[] { "[Geral]", "Ligado = True", "[Combo]", "Janela = 0.22", "Dano = 1", "Folego = 1" })
        {
            Assert.Contains(linha, cfg);
        }
        Assert.Equal("unarmed_attack0", Clicar(0f).m_attackAnimation);
    }

    [Fact]
    public void Seis_cliques_rapidos_fazem_a_cadeia_e_o_setimo_volta_ao_leve()
    {
        Assert.Equal(Cadeia, Log(() =>
        {
            // Clicks 0.3 s apart keep the chain going at every step, and the seventh click wraps
            // back to Leve, as the last entry of Cadeia shows.
            for (int i = 0; i < 7; i++) Clicar(0.3f);
        }));
    }

    [Fact]
    public void Sem_o_gatilho_usa_o_seguinte_e_sem_nenhum_fica_o_soco_do_jogo()
    {
        Player faca = Local("unarmed_attack0", "knife_stab0");
        Assert.Equal(new[] { "Golpe Leve unarmed_attack0", "Golpe Direto knife_stab0" },
            Log(() => { Clicar(0f, faca); Clicar(0.3f, faca); }));
        Player nenhum = Local();
        Jogo.RodarAte(Time.time + 2f);
        Attack a = null;
        // With no triggers at all, the animation stays the game's unarmed_attack. The damage still
        // takes Leve's 1.10 and the 1.225 factor also used in the Foguete test.
        Assert.Equal(new[] { "Golpe Leve soco do jogo" }, Log(() => a = Clicar(0f, nenhum)));
        Assert.Equal("unarmed_attack", a.m_attackAnimation);
        Assert.Equal(1.10f * 1.225f, a.m_damageMultiplier, 3);
    }

    [Fact]
    public void Clique_na_janela_continua_e_depois_dela_recomeca()
    {
        // Leve dura 0,48 s e Direto 0,6 s.
        Clicar(0f);
        // Leve runs 0.48 s, so a click 0.1 s after its end is inside the 0.22 s window and goes on
        // to Direto. Direto runs 0.6 s, so a click 0.4 s after its end is outside the window and
        // Leve starts again.
        Assert.Equal("unarmed_attack1", Clicar(0.48f + 0.1f).m_attackAnimation);
        Assert.Equal("unarmed_attack0", Clicar(0.6f + 0.4f).m_attackAnimation);
    }

    [Fact]
    public void Janela_acima_de_045_vale_045_e_abaixo_de_008_vale_008()
    {
        Plugin.Janela.Value = 0.6f;
        Clicar(0f);
        // A Janela of 0.6 counts as 0.45: 0.4 s past Leve still continues, while 0.5 s past Direto
        // restarts. A Janela of 0.01 counts as 0.08, so 0.05 s past Leve continues.
        Assert.Equal("unarmed_attack1", Clicar(0.48f + 0.4f).m_attackAnimation);
        Assert.Equal("unarmed_attack0", Clicar(0.6f + 0.5f).m_attackAnimation);
        Plugin.Janela.Value = 0.01f;
        Assert.Equal("unarmed_attack1", Clicar(0.48f + 0.05f).m_attackAnimation);
    }

    [Fact]
    public void Golpe_segue_as_tabelas_a_habilidade_o_dano_e_o_folego()
    {
        Plugin.Dano.Value = 2f;
        Plugin.Folego.Value = 0.5f;
        Clicar(0f);
        Clicar(0.3f);
        Clicar(0.3f);
        Attack a = Clicar(0.3f);
        // Foguete com Desarmado 50 sobre os valores dos punhos.
        Assert.Equal(0.82f * 1.05f, a.m_speedFactor, 3);
        // Only damage takes Dano and only stamina takes Folego: 1.85 × 1.225 × 2 ≈ 4.53 and 10 ×
        // 1.20 × 0.5 = 6. Stagger gets no skill factor.
        Assert.Equal(1.85f * 1.225f * 2f, a.m_damageMultiplier, 3);
        Assert.Equal(1.70f * 1.075f, a.m_forceMultiplier, 3);
        Assert.Equal(1.65f, a.m_staggerMultiplier, 3);
        Assert.Equal(10f * 1.20f * 0.5f, a.m_attackStamina, 3);
        Assert.Equal(1.5f * 1.12f, a.m_attackRange, 3);
        Assert.Equal(90f * 1.10f, a.m_attackAngle, 3);
    }

    [Fact]
    public void Negativos_valem_zero_habilidade_para_em_100_e_bases_pequenas_ficam()
    {
        Plugin.Dano.Value = -1f;
        Plugin.Folego.Value = -1f;
        eu.m_skillLevels[Skills.SkillType.Unarmed] = 150f;
        Attack a = Clicar(0f);
        // Negative Dano and Folego act as 0. Skill 150 still gives Leve's speed 1.50 × 1.10,
        // because the skill stops at 100.
        Assert.Equal(0f, a.m_damageMultiplier);
        Assert.Equal(0f, a.m_attackStamina);
        Assert.Equal(1.50f * 1.10f, a.m_speedFactor, 3);
        // As bases sao guardadas no primeiro ataque; aqui o primeiro tem alcance e angulo pequenos.
        FieldInfo guardado = typeof(Plugin).GetField("guardado", BindingFlags.Static | BindingFlags.NonPublic);
        // Clearing the private guardado flag makes the next attack store its values as the bases
        // again. The finally clears it once more, so the next test's first attack stores normal
        // bases.
        guardado.SetValue(null, false);
        try
        {
            Jogo.RodarAte(Time.time + 2f);
            for (int i = 0; i < 2; i++)
            {
                a = Jogo.Soco();
                a.m_attackRange = 0.2f;
                a.m_attackAngle = 1f;
                Jogo.Atacar(eu, a);
                Assert.Equal(0.2f, a.m_attackRange);
                Assert.Equal(1f, a.m_attackAngle);
            }
            Assert.Equal("unarmed_attack1", a.m_attackAnimation);
        }
        finally
        {
            guardado.SetValue(null, false);
        }
    }

    [Fact]
    public void Desligado_com_arma_outro_jogador_ou_outro_tipo_o_ataque_fica_como_o_jogo_fez()
    {
        Player outro = Jogo.CriarJogador(Jogo.Gatilhos);
        Action<Humanoid, Attack> intocado = (quem, a) =>
        {
            string antes = Valores(a);
            Jogo.Atacar(quem, a);
            Assert.Equal(antes, Valores(a));
        };
        // These are four cases the plug-in must leave as the game made them: turned off, an
        // attacker that is not the local player, a projectile attack, and a sword in the right
        // hand.
        Plugin.Ligado.Value = false;
        intocado(eu, Jogo.Soco());
        Plugin.Ligado.Value = true;
        intocado(outro, Jogo.Soco());
        Attack arco = Jogo.Soco();
        arco.m_attackType = Attack.AttackType.Projectile;
        intocado(eu, arco);
        eu.m_rightItem = Jogo.Item("$item_sword");
        intocado(eu, Jogo.Soco());
        // Um item com o nome dos punhos conta como os punhos.
        eu.m_rightItem = Jogo.Item("$item_unarmed");
        Assert.Equal("unarmed_attack0", Clicar(0f).m_attackAnimation);
    }

    /// <summary>
    /// This Harmony prefix sets Start's result to false and returns false, so the real Start is
    /// skipped and reports failure.
    /// </summary>
    private static bool Falhar(ref bool __result)
    {
        __result = false;
        return false;
    }

    [Fact]
    public void Sem_folego_ou_com_start_falho_o_ataque_fica_como_o_jogo_fez_e_a_cadeia_parada()
    {
        Clicar(0f);
        // With 1 stamina the second click stays as the game made it and the chain stays at Leve.
        // That is why, once stamina is back, the next click is Direto.
        eu.m_stamina = 1f;
        Attack a = Clicar(0.1f);
        Assert.Equal(Valores(Jogo.Soco()), Valores(a));
        eu.m_stamina = 100f;
        Assert.Equal("unarmed_attack1", Clicar(0.1f).m_attackAnimation);
        Harmony h = new Harmony("testes.falha");
        h.Patch(AccessTools.Method(typeof(Attack), "Start"), prefix: new HarmonyMethod(
            typeof(PluginTestes).GetMethod("Falhar", BindingFlags.Static | BindingFlags.NonPublic), Priority.Last));
        try
        {
            a = Clicar(0.1f);
        }
        finally
        {
            // This removes only the patches made under this Harmony id, leaving patches under
            // other ids in place.
            h.UnpatchAll(h.Id);
        }
        Assert.Equal(Valores(Jogo.Soco()), Valores(a));
        // The failed start also leaves the chain at Direto, so the next click gives Cruzado.
        Assert.Equal("swing_longsword1", Clicar(0.1f).m_attackAnimation);
    }

    [Fact]
    public void Chute_giratorio_cala_os_socos_entra_no_chute_e_gira_a_coxa_por_072s()
    {
        Animator animador = eu.GetComponentInChildren<Animator>();
        Transform coxa = animador.GetBoneTransform(HumanBodyBones.RightUpperLeg);
        Quaternion pose = coxa.rotation;
        for (int i = 0; i < 5; i++) Clicar(0.3f);
        // Stub triggers stay armed until ResetTrigger, so unarmed_attack0 still shows as set after
        // five clicks. The sixth click must clear the first four triggers.
        Assert.True(animador.GetBool("unarmed_attack0"));
        Clicar(0.3f);
        float chute = Time.time;
        Assert.DoesNotContain(Jogo.Gatilhos.Take(4), animador.GetBool);
        Jogo.RodarAte(chute + 0.1f);
        Assert.True(animador.GetCurrentAnimatorStateInfo(0).IsName("unarmed_kick"));
        // The stub Animator puts the thigh back to its bound pose every frame before LateUpdate,
        // so a different rotation means LateUpdate turned it. It still differs at 0.7 s and is
        // back at 0.75 s.
        Assert.NotEqual(pose, coxa.rotation);
        Jogo.RodarAte(chute + 0.7f);
        Assert.NotEqual(pose, coxa.rotation);
        Jogo.RodarAte(chute + 0.75f);
        Assert.Equal(pose, coxa.rotation);
    }

    [Fact]
    public void Soco_de_outro_jogador_nao_perde_nada_para_a_armadura()
    {
        Acertar(eu, Jogo.CriarJogador(), 20f, 10f);
        Assert.Equal(10f, 100f - eu.GetHealth(), 3);
    }

    [Fact]
    public void Regra_do_acerto_e_os_golpes_que_ela_deixa()
    {
        Player outro = Jogo.CriarJogador();
        // The expected totals grow with armor, about 28.28 at armor 20 and 12 at armor 2, while
        // the health lost stays 10. A non-unarmed skill, a self-hit, a non-player attacker, zero
        // armor and a 0.04 hit all keep their damage.
        Assert.Equal((float)Math.Sqrt(4 * 10 * 20), Acertar(eu, outro, 20f, 10f).GetTotalDamage(), 3);
        Assert.Equal(12f, Acertar(eu, outro, 2f, 10f).GetTotalDamage(), 3);
        Assert.Equal(10f, 100f - eu.GetHealth(), 3);
        Assert.Equal(10f, Acertar(eu, outro, 20f, 10f, Skills.SkillType.Swords).GetTotalDamage());
        Assert.Equal(10f, Acertar(eu, eu, 20f, 10f).GetTotalDamage());
        Assert.Equal(10f, Acertar(eu, new GameObject().AddComponent<Character>(), 20f, 10f).GetTotalDamage());
        Assert.Equal(10f, Acertar(eu, outro, 0f, 10f).GetTotalDamage());
        Assert.Equal(0.04f, Acertar(eu, outro, 20f, 0.04f).GetTotalDamage());
    }
}
