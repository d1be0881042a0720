// Stand-in for the game's own assembly, not the game: a plain version of the classes and members
// that the plug-in, the example and the tests call, written from those callers. The host sets
// health, armour, stamina, skills and items itself.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_bodyArmor;
    public float m_stamina;
    private float vida;

    public bool IsPlayer()
    {
        return this is Player;
    }

    public float GetBodyArmor()
    {
        return m_bodyArmor;
    }

    public float GetHealth()
    {
        return vida;
    }

    public void SetHealth(float health)
    {
        vida = health;
    }

    public bool HaveStamina(float amount)
    {
        return m_stamina >= amount;
    }

    public void UseStamina(float amount)
    {
        m_stamina -= amount;
    }

    // O lado que recebe o golpe: a armadura do corpo abate o dano e o resto sai da vida.
    public void RPC_Damage(long sender, HitData hit)
    {
        float dano = hit.GetTotalDamage();
        float arm = GetBodyArmor();
        // Armadura abaixo da metade do dano e subtraida; senao o dano vira dano² / (4 · armadura).
        dano = arm < dano * 0.5f ? dano - arm : dano * dano / (4f * arm);
        vida -= dano;
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    // O item na mao, ou nenhum.
    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem ?? m_unarmedWeapon.m_itemData;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();

    public float GetSkillLevel(Skills.SkillType skillType)
    {
        float nivel;
        m_skillLevels.TryGetValue(skillType, out nivel);
        return nivel;
    }
}

public class Skills
{
    public enum SkillType
    {
        Swords,
        Unarmed
    }
}

public class ItemDrop
{
    public ItemData m_itemData;

    public class ItemData
    {
        public SharedData m_shared;

        public class SharedData
        {
            public string m_name;
        }
    }
}

// Sobre o animador do personagem.
public class ZSyncAnimation : MonoBehaviour
{
    public bool HasParameter(string name, AnimatorControllerParameterType type)
    {
        foreach (AnimatorControllerParameter p in GetComponentInChildren<Animator>().parameters)
        {
            if (p.name == name && p.type == type) return true;
        }
        return false;
    }

    public void SetTrigger(string name)
    {
        GetComponentInChildren<Animator>().SetTrigger(name);
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
}

public class VisEquipment : MonoBehaviour
{
}

public class HitData
{
    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    private Character atacante;

    public struct DamageTypes
    {
        public float m_blunt;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
        }
    }

    public void SetAttacker(Character attacker)
    {
        atacante = attacker;
    }

    public Character GetAttacker()
    {
        return atacante;
    }

    public float GetTotalDamage()
    {
        return m_damage.m_blunt;
    }
}

public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile
    }

    public AttackType m_attackType;
    public string m_attackAnimation;
    public int m_attackChainLevels;
    public int m_attackRandomAnimations;
    public float m_speedFactor;
    public float m_speedFactorRotation;
    public float m_damageMultiplier;
    public float m_forceMultiplier;
    public float m_staggerMultiplier;
    public float m_attackStamina;
    public float m_attackRange;
    public float m_attackAngle;

    // Sem folego para m_attackStamina nao ataca; senao paga e dispara a animacao.
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim,
        CharacterAnimEvent charAnimEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon,
        Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        if (!character.HaveStamina(m_attackStamina)) return false;
        character.UseStamina(m_attackStamina);
        zanim.SetTrigger(m_attackAnimation);
        return true;
    }
}
