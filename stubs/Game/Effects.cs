// Stand-in for the game's own classes (status effects): SEMan, StatusEffect, SE_Stats, SE_Demister, Demister, HitData.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public Skills.SkillType m_skill;

    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512
    }

    public enum DamageModifier
    {
        Normal = 0,
        Resistant = 1,
        Weak = 2,
        Immune = 3,
        Ignore = 4,
        VeryResistant = 5,
        VeryWeak = 6
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
            {
                DamageType t = pair.m_type;
                if ((t & DamageType.Blunt) != 0) m_blunt = pair.m_modifier;
                if ((t & DamageType.Slash) != 0) m_slash = pair.m_modifier;
                if ((t & DamageType.Pierce) != 0) m_pierce = pair.m_modifier;
                if ((t & DamageType.Chop) != 0) m_chop = pair.m_modifier;
                if ((t & DamageType.Pickaxe) != 0) m_pickaxe = pair.m_modifier;
                if ((t & DamageType.Fire) != 0) m_fire = pair.m_modifier;
                if ((t & DamageType.Frost) != 0) m_frost = pair.m_modifier;
                if ((t & DamageType.Lightning) != 0) m_lightning = pair.m_modifier;
                if ((t & DamageType.Poison) != 0) m_poison = pair.m_modifier;
                if ((t & DamageType.Spirit) != 0) m_spirit = pair.m_modifier;
            }
        }

        public override string ToString() =>
            "fire=" + m_fire + " frost=" + m_frost + " poison=" + m_poison + " lightning=" + m_lightning + " spirit=" + m_spirit;
    }
}

// A timed (m_ttl > 0) or lasting effect on a character; its values are applied as data.
public class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute
    {
        None = 0,
        ColdResistance = 1,
        DoubleImpactDamage = 2,
        SailingPower = 4,
        TamingBoost = 8
    }

    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public StatusAttribute m_attributes;

    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl > 0f ? m_ttl - m_time : 0f;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()) + "s" : "";

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifySpeed(ref float speed) { }
    public virtual void ModifyJump(ref Vector3 jump) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_speedModifier;
    public float m_addMaxCarryWeight;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public string m_pheromoneTarget = "";
    public bool m_pheromoneFlee;

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        hitData.m_damage.m_chop += hitData.m_damage.m_chop * m_percentigeDamageModifiers.m_chop;
        hitData.m_damage.m_pickaxe += hitData.m_damage.m_pickaxe * m_percentigeDamageModifiers.m_pickaxe;
    }

    public override void ModifySpeed(ref float speed) => speed *= 1f + m_speedModifier;
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain) => drain += baseDrain * m_runStaminaDrainModifier;
    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_jumpStaminaUseModifier;
    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrRegen) => eitrRegen *= m_eitrRegenMultiplier;
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (m_raiseSkill == skill) value += m_raiseSkillModifier;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}

public class SE_Demister : StatusEffect
{
    private GameObject m_ballInstance;
}

public class Demister : MonoBehaviour
{
    public Component m_forceField;
}

// A character's status effects, ticked each frame; the Modify* calls fold every effect's values in.
public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.RemoveAt(i);
        }
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        // itemLevel and skillLevel are ignored here, while the game passes them on to the new
        // effect's level.
        StatusEffect copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && m_statusEffects.Remove(se);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain);
        if (drain < 0f) drain = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
        if (staminaUse < 0f) staminaUse = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRaiseSkill(skill, ref multiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value)
    {
        foreach (StatusEffect se in m_statusEffects)
            if ((se.m_attributes & value) != 0) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(ref speed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref mods);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyJump(ref jump);
    }
}
