// O papel do carregador e do jogo, e nada mais: carrega o plug-in, monta o jogador local, roda os
// quadros e clica no ataque. O combo, o chute e o dano ficam todos em src/Plugin.cs.
using System;
using System.Globalization;
using System.Linq;
using BomDeMurro;
using UnityEngine;

public static class Jogo
{
    public const float Quadro = 1f / 60f;
    public static readonly string[] Gatilhos =
    {
        "unarmed_attack0", "unarmed_attack1", "swing_longsword1", "mace_secondary", "unarmed_kick"
    };

    // Como o carregador: o plug-in num GameObject novo, que roda o Awake.
    public static void Carregar()
    {
        new GameObject().AddComponent<Plugin>();
    }

    public static ItemDrop.ItemData Item(string nome)
    {
        return new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = nome } };
    }

    // Um jogador com os punhos, folego 100, Desarmado 50 e o animador com estes gatilhos, o estado
    // do chute e os ossos da perna direita.
    public static Player CriarJogador(params string[] gatilhos)
    {
        GameObject corpo = new GameObject();
        Player p = corpo.AddComponent<Player>();
        corpo.AddComponent<ZSyncAnimation>();
        p.m_unarmedWeapon = new ItemDrop { m_itemData = Item("$item_unarmed") };
        p.m_stamina = 100f;
        p.m_skillLevels[Skills.SkillType.Unarmed] = 50f;
        GameObject visual = new GameObject();
        visual.transform.SetParent(corpo.transform);
        Animator a = visual.AddComponent<Animator>();
        foreach (string g in gatilhos)
        {
            a.AddParameter(g, AnimatorControllerParameterType.Trigger);
        }
        a.AddState("unarmed_kick", "attack", 0.9f);
        a.SetBoneTransform(HumanBodyBones.RightUpperLeg, new GameObject().transform);
        a.SetBoneTransform(HumanBodyBones.RightLowerLeg, new GameObject().transform);
        return p;
    }

    // Um ataque novo com os valores dos punhos.
    public static Attack Soco()
    {
        return new Attack
        {
            m_attackType = Attack.AttackType.Horizontal,
            m_attackAnimation = "unarmed_attack",
            m_speedFactor = 1f, m_speedFactorRotation = 1f, m_damageMultiplier = 1f,
            m_forceMultiplier = 1f, m_staggerMultiplier = 1f,
            m_attackStamina = 10f, m_attackRange = 1.5f, m_attackAngle = 90f,
            m_attackChainLevels = 3
        };
    }

    // Como o jogo no clique: o Start do ataque com a arma atual.
    public static bool Atacar(Humanoid quem, Attack ataque)
    {
        return ataque.Start(quem, null, quem.GetComponentInChildren<ZSyncAnimation>(), null, null,
            quem.GetCurrentWeapon(), null, 0f, 0f);
    }

    // Quadros de 1/60 s ate o relogio chegar a t.
    public static void RodarAte(float t, Action depoisDoQuadro = null)
    {
        while (Time.time + Quadro / 2f < t)
        {
            Motor.Quadro(Quadro);
            if (depoisDoQuadro != null) depoisDoQuadro();
        }
    }
}

public static class Programa
{
    // A cadeia inteira, a volta ao Leve e, depois da pausa, um Leve que recomeca.
    private static readonly float[] Ritmo = { 0.1f, 0.68f, 1.38f, 2.17f, 3.15f, 3.91f, 4.91f, 6f };

    public static void Main(string[] args)
    {
        float[] cliques = args.Length > 0
            ? args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray()
            : Ritmo;
        Jogo.Carregar();
        Player eu = Jogo.CriarJogador(Jogo.Gatilhos);
        Player.m_localPlayer = eu;
        Transform coxa = eu.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.RightUpperLeg);
        Quaternion pose = coxa.rotation;
        int girando = 0;
        foreach (float t in cliques)
        {
            Jogo.RodarAte(t, () =>
            {
                if (!coxa.rotation.Equals(pose) && girando++ % 6 == 0)
                    Console.WriteLine("  {0:F2}s coxa direita {1}", Time.time, coxa.rotation);
            });
            Attack a = Jogo.Soco();
            bool comecou = Jogo.Atacar(eu, a);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "clique {0:F2}s comecou={1} anim={2} vel={3:F3} dano={4:F3} forca={5:F3} tombo={6:F3}"
                + " folego={7:F2} alcance={8:F3} angulo={9:F1} folego restante={10:F1}",
                t, comecou, a.m_attackAnimation, a.m_speedFactor, a.m_damageMultiplier,
                a.m_forceMultiplier, a.m_staggerMultiplier, a.m_attackStamina, a.m_attackRange,
                a.m_attackAngle, eu.m_stamina));
        }
        // Outro jogador acerta um soco de 10 no jogador local, que veste armadura 20.
        Player outro = Jogo.CriarJogador(Jogo.Gatilhos);
        eu.m_bodyArmor = 20f;
        eu.SetHealth(100f);
        HitData golpe = new HitData { m_skill = Skills.SkillType.Unarmed };
        golpe.m_damage.m_blunt = 10f;
        golpe.SetAttacker(outro);
        eu.RPC_Damage(0L, golpe);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "soco de outro jogador: 10 enviado, {0:F1} depois do plug-in, {1:F1} de vida perdida contra armadura 20",
            golpe.GetTotalDamage(), 100f - eu.GetHealth()));
    }
}
