// Stand-in for the enums of the AetherFilter assembly (see AetherObject.cs); the names are the
// ones GearData and GearLocker use, the numbers are this stand-in's own.
namespace AetherEnums
{
    public enum AObjectClass
    {
        Unknown = 0,
        MeleeWeapon,
        MissileWeapon,
        WandStaffOrb,
        Misc,
        Armor,
    }

    public enum ALongValueKeys
    {
        StackCount = 1,
        StackMax,
        EquipableSlots,
        EquippedSlots,
        ArmorSet,
        ArmorLevel,
        Coverage,
        Material,
        WieldReqValue,
        WieldReqValue2,
        WieldReqAttribute,
        WieldReqAttribute2,
        WieldReqType,
        WieldReqType2,
        DamageType,
        WandElemDmgType,
        IconOutline,
        IconOverlay,
        Imbued,
        NumberTimesTinkered,
        Burden,
        LoreRequirement,
        SkillLevelReq,
        ActivationReqSkillId,
        Unenchantable,
        ElementalDmgBonus,
        MaxDamage,
        EquipSkill,
        SlayerSpecies,
        CritDamRating,
        DamRating,
        DamResistRating,
        CritDamResistRating,
        CritRating,
        CritResistRating,
        WeaponMasteryCategory,
        Icon,
    }

    public enum ADoubleValueKeys
    {
        SalvageWorkmanship = 1,
        AcidProt,
        ColdProt,
        FireProt,
        LightningProt,
        BludgeonProt,
        PierceProt,
        SlashProt,
        DamageBonus,
        ElementalDamageVersusMonsters,
        MeleeDefenseBonus,
        MagicDBonus,
        ManaCBonus,
        MissileDBonus,
        AttackBonus,
        Variance,
    }

    /// <summary>
    /// Numbered above every ALongValueKeys value, since both are stored in LongVals.
    /// </summary>
    public enum AQuadValueKeys
    {
        ItemBaseXp = 1000,
    }

    /// <summary>
    /// Equip slot mask values, compared with an int slot field; Invalid means no slot.
    /// </summary>
    public static class EquipMask
    {
        public const int Invalid = 0;
    }
}
