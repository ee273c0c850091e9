/*
 * Wraps an AetherObject together with an owner string, and describes filter queries over such
 * items. InventoryObject persists the wrapped object, the owner and a snapshot of its id, name and
 * class through protobuf, while every ProtoIgnore property reads a value live from the wrapped
 * object, a few of them remapping raw values into small codes. Equality and hashing rest on the id
 * alone, so two instances with the same id collapse into one entry in sets and dictionaries.
 * InventoryRequest is a DataContract message that carries a server key plus the criteria a query
 * filters by.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using AetherFilter;
using ProtoBuf;

namespace GearData
{
    /// <summary>
    /// With SkipConstructor, deserialization bypasses constructors and field initializers, so
    /// _ownerorchest and _name come back null, not empty, when their tags are absent.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class InventoryObject
    {
        /// <summary>
        /// Every ProtoIgnore getter below dereferences _ao, so they require it to be set, either by
        /// the two-argument constructor or by reading tag 5000.
        /// </summary>
        [ProtoMember(5000)]
        public AetherObject aetherObject { get { return _ao; } set { _ao = value; } }

        private string _ownerorchest = String.Empty;
        private AetherObject _ao;

        [ProtoMember(5001)]
        public string OwnerOrChest  { get { return _ownerorchest; } set { _ownerorchest = value; } }

        private int _id;
        [ProtoMember(5002)]
        public int Id { get { return _id; } set { _id = value; } }

        private string _name = String.Empty;
        private AetherEnums.AObjectClass _ObjectClass;

        [ProtoMember(5003)]
        public AetherEnums.AObjectClass ObjectClass
        {
            get { return _ObjectClass; }
            set { _ObjectClass = value; }
        }

        [ProtoMember(5004)]
        public string Name { get { return _name; } set { _name = value; } }

        public InventoryObject() { }

        /// <summary>
        /// Id, Name and ObjectClass are read from obj once; these stored copies are what tags 5002
        /// to 5004 serialize and what Equals compares, while the derived getters keep reading obj
        /// on every call. obj must not be null.
        /// </summary>
        public InventoryObject(AetherObject obj, string owner_chest)
        {
            _ao = obj;
            _ownerorchest = owner_chest;
            _id = obj.Id;
            _name = obj.Name;
            _ObjectClass = obj.ObjectClass;
        }

        /// <summary>
        /// Long values are narrowed by a plain cast, which under the default unchecked context
        /// wraps a value outside the int range instead of throwing; the same holds for each (int)
        /// getter below.
        /// </summary>
        [ProtoIgnore]
        public int StackCount { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.StackCount); } }

        [ProtoIgnore]
        public int StackMax { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.StackMax); } }

        [ProtoIgnore]
        public bool HasIdData { get { return _ao.HasIdData; } }

        [ProtoIgnore]
        public int EquipableSlot { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.EquipableSlots); } }

        [ProtoIgnore]
        public int EquippedSlot { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.EquippedSlots); } }

        [ProtoIgnore]
        public int ArmorSet { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.ArmorSet); } }

        [ProtoIgnore]
        public int ArmorLevel { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.ArmorLevel); } }

        [ProtoIgnore]
        public int Coverage { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.Coverage); } }

        [ProtoIgnore]
        public int Icon { get { return _ao.Icon; } }

        [ProtoIgnore]
        public int Material { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.Material); } }

        [ProtoIgnore]
        public int WieldReqValue { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.WieldReqValue);} }

        [ProtoIgnore]
        public int WieldReqValue2 { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.WieldReqValue2); } }

        [ProtoIgnore]
        public int WieldReqAttribute { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.WieldReqAttribute); } }

        [ProtoIgnore]
        public int WieldReqAttribute2 { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.WieldReqAttribute2); } }

        [ProtoIgnore]
        public int WieldReqType { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.WieldReqType); } }

        [ProtoIgnore]
        public int WieldReqType2 { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.WieldReqType2); } }

        [ProtoIgnore]
        public int Value { get { return (int)_ao.Value; } }

        /// <summary>
        /// The source depends on the class: weapons use DamageType and wand-type items use
        /// WandElemDmgType, each reporting 0 for any value not above zero. Misc items map a single
        /// IconOutline value through the table below, so 128 becomes 8 and 32 becomes 16; any value
        /// not listed, such as 96, falls through to 0, as does every other class.
        /// </summary>
        [ProtoIgnore]
        public int ElementalType { get
            {
                if (_ao.ObjectClass == AetherEnums.AObjectClass.MissileWeapon || _ao.ObjectClass == AetherEnums.AObjectClass.MeleeWeapon)
                {
                    if (_ao.Values(AetherEnums.ALongValueKeys.DamageType) > 0) return (int)_ao.Values(AetherEnums.ALongValueKeys.DamageType);

                    return 0;
                }
                if (_ao.ObjectClass == AetherEnums.AObjectClass.WandStaffOrb)
                {
                    if(_ao.Values(AetherEnums.ALongValueKeys.WandElemDmgType)>0) return (int)_ao.Values(AetherEnums.ALongValueKeys.WandElemDmgType);
                    return 0;
                }
                if (_ao.ObjectClass == AetherEnums.AObjectClass.Misc)
                {
                    long iconOutline = _ao.Values(AetherEnums.ALongValueKeys.IconOutline);
                    switch(iconOutline)
                    {
                        case 1:
                            return 4;
                        case 32:
                            return 16;
                        case 64:
                            return 64;
                        case 128:
                            return 8;
                        case 256:
                            return 32;
                        default:
                            break;
                    }
                }
                return 0;
            } 
        }

        /// <summary>
        /// Reads IconOverlay whatever the class and maps the seven consecutive values 29730 to
        /// 29736 onto rising levels from 50 to 200, so 29733 gives 125; any other value gives 0.
        /// </summary>
        [ProtoIgnore]
        public int EssenceLevel
        {
            get {
                long essenceID = _ao.Values(AetherEnums.ALongValueKeys.IconOverlay);
                switch(essenceID)
                {
                    case 29730:
                        return 50;
                    case 29731:
                        return 80;
                    case 29732:
                        return 100;
                    case 29733:
                        return 125;
                    case 29734:
                        return 150;
                    case 29735:
                        return 180;
                    case 29736:
                        return 200;
                    default:
                        return 0;
                }
            }
        }

        [ProtoIgnore]
        public int Imbued { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.Imbued); } }

        /// <summary>
        /// Convert.ToInt32 rounds to the nearest integer with halves going to the even neighbour,
        /// so 7.5 gives 8 and 6.5 gives 6, unlike the truncating casts elsewhere; a value outside
        /// the int range throws OverflowException.
        /// </summary>
        [ProtoIgnore]
        public int SalvageWorkmanship { get { return Convert.ToInt32(_ao.Values(AetherEnums.ADoubleValueKeys.SalvageWorkmanship)); } }

        [ProtoIgnore]
        public int NumberTimesTinkered { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.NumberTimesTinkered); } }

        [ProtoIgnore]
        public int Burden { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.Burden); } }

        [ProtoIgnore]
        public int ItemLevelExperience { get { return (int)_ao.Values(AetherEnums.AQuadValueKeys.ItemBaseXp); } }

        [ProtoIgnore]
        public int LoreRequrement { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.LoreRequirement); } }

        [ProtoIgnore]
        public int SkillLevelReq { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.SkillLevelReq); } }

        [ProtoIgnore]
        public int ActivationReqSkillId { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.ActivationReqSkillId); } }

        [ProtoIgnore]
        public int Unenchantable { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.Unenchantable); } }

        [ProtoIgnore]
        public double AcidProt { get { return _ao.Values(AetherEnums.ADoubleValueKeys.AcidProt); } }

        [ProtoIgnore]
        public double ColdProt { get { return _ao.Values(AetherEnums.ADoubleValueKeys.ColdProt); } }

        [ProtoIgnore]
        public double FireProt { get { return _ao.Values(AetherEnums.ADoubleValueKeys.FireProt); } }

        [ProtoIgnore]
        public double LightingProt { get { return _ao.Values(AetherEnums.ADoubleValueKeys.LightningProt); } }

        [ProtoIgnore]
        public double BludgeonProt { get { return _ao.Values(AetherEnums.ADoubleValueKeys.BludgeonProt); } }

        [ProtoIgnore]
        public double PirecProt { get { return _ao.Values(AetherEnums.ADoubleValueKeys.PierceProt); } }

        [ProtoIgnore]
        public double SlashProt { get { return _ao.Values(AetherEnums.ADoubleValueKeys.SlashProt); } }

        [ProtoIgnore]
        public int ElementalDamageBonus { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.ElementalDmgBonus); } }

        [ProtoIgnore]
        public double DamageBonus { get { return _ao.Values(AetherEnums.ADoubleValueKeys.DamageBonus); } }

        [ProtoIgnore]
        public double ElementalDamageVsMonsters { get { return _ao.Values(AetherEnums.ADoubleValueKeys.ElementalDamageVersusMonsters); } }

        [ProtoIgnore]
        public double MeleeDefenseBonus { get { return _ao.Values(AetherEnums.ADoubleValueKeys.MeleeDefenseBonus); } }

        [ProtoIgnore]
        public double MagicDefenseBonus { get { return _ao.Values(AetherEnums.ADoubleValueKeys.MagicDBonus); } }

        [ProtoIgnore]
        public double ManaConversionBounus { get { return _ao.Values(AetherEnums.ADoubleValueKeys.ManaCBonus); } }

        [ProtoIgnore]
        public double MissileDefenseBonus { get { return _ao.Values(AetherEnums.ADoubleValueKeys.MissileDBonus); } }

        [ProtoIgnore]
        public double AttackBonus { get { return _ao.Values(AetherEnums.ADoubleValueKeys.AttackBonus); } }

        [ProtoIgnore]
        public int MaxDamage { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.MaxDamage); } }

        [ProtoIgnore]
        public double Variance { get { return _ao.Values(AetherEnums.ADoubleValueKeys.Variance); } }

        [ProtoIgnore]
        public int EquipSkill { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.EquipSkill); } }

        [ProtoIgnore]
        public int Slayer { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.SlayerSpecies); } }

        [ProtoIgnore]
        public int CritDam { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.CritDamRating); } }

        [ProtoIgnore]
        public int Dam { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.DamRating); } }

        [ProtoIgnore]
        public int DamRest { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.DamResistRating); } }

        [ProtoIgnore]
        public int CritDamResist { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.CritDamResistRating); } }

        [ProtoIgnore]
        public int Crit { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.CritRating); } }

        [ProtoIgnore]
        public int CritResist { get { return (int)_ao.Values(AetherEnums.ALongValueKeys.CritResistRating); } }

        /// <summary>
        /// Melee and missile weapons report their stored WeaponMasteryCategory, and wand-type items
        /// always get 12. Misc items are sorted by icon into 13, 14 or 15 through the three lists
        /// below, where 29743 to 29746 is an inclusive range; an unlisted icon or any other class
        /// yields 0.
        /// </summary>
        [ProtoIgnore]
        public int WeaponMasteryCategory
        {
            get
            {
                if (_ao.ObjectClass == AetherEnums.AObjectClass.MeleeWeapon || _ao.ObjectClass == AetherEnums.AObjectClass.MissileWeapon)
                    return (int)_ao.Values(AetherEnums.ALongValueKeys.WeaponMasteryCategory);
                
                if (_ao.ObjectClass == AetherEnums.AObjectClass.WandStaffOrb)
                    return 12;

                if (_ao.ObjectClass == AetherEnums.AObjectClass.Misc)
                {
                    // This reads the Icon entry of the long-value table, not the Icon property of
                    // _ao that the Icon getter above returns.
                    long gemType = _ao.Values(AetherEnums.ALongValueKeys.Icon);

                    if (gemType == 4154 || gemType == 7664 || gemType == 29738)
                        return 13;

                    if (gemType == 6978 || gemType == 7285 || gemType == 9217 || gemType == 9218 || gemType == 29739 || (gemType >= 29743 && gemType <= 29746))
                        return 14;

                    if (gemType == 4646 || gemType == 5828 || gemType == 13383)
                        return 15;
                }

                return 0;
            }
        }

        /// <summary>
        /// Only _id feeds the hash, which keeps it consistent with Equals; the multiply may
        /// overflow and wrap, but equal ids still always give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;
            hash += 1000000021 * _id.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Two instances with the same Id are equal even when OwnerOrChest, Name or the wrapped
        /// object differ; null or any other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            InventoryObject other = obj as InventoryObject;
            if (other == null) return false;
            return _id == other._id;
        }

        /// <summary>
        /// ReferenceEquals is needed here because == on the operands would call this operator again
        /// and recurse; two nulls are equal, one null is unequal, and otherwise Equals decides by
        /// id.
        /// </summary>
        public static bool operator ==(InventoryObject lhs, InventoryObject rhs)
        {
            if (object.ReferenceEquals(lhs, rhs)) return true;
            if (object.ReferenceEquals(lhs, null) || object.ReferenceEquals(rhs, null)) return false;
            return lhs.Equals(rhs);
        }

        public static bool operator !=(InventoryObject lhs, InventoryObject rhs)
        {
            return !(lhs == rhs);
        }
    }

    /// <summary>
    /// Each constructor sets ServerKey and at most one criterion, leaving the rest at their
    /// defaults: the enum's zero value, false, an empty name, 0 and an empty spell set.
    /// DataContractSerializer builds instances without running constructors or initializers, so
    /// members missing from the payload come back null or zero.
    /// </summary>
    [DataContract]
    public class InventoryRequest
    {
        [DataMember]
        public string ServerKey = string.Empty;

        [DataMember]
        public AetherEnums.AObjectClass ByClass;

        [DataMember]
        public bool ByEquippable;

        [DataMember]
        public string ByName = string.Empty;

        [DataMember]
        public int StringType;

        /// <summary>
        /// The spell-set constructor stores the caller's HashSet itself, so later changes the
        /// caller makes to that set appear here, and passing null leaves BySpellId null.
        /// </summary>
        [DataMember]
        public HashSet<int> BySpellId = new HashSet<int>();


        public InventoryRequest() { }

        public InventoryRequest(string serverkey)
        {
            ServerKey = serverkey;
        }

        public InventoryRequest(string serverkey, AetherEnums.AObjectClass byclass)
        {
            ServerKey = serverkey;
            ByClass = byclass;
        }

        public InventoryRequest(string serverkey, HashSet<int> byspell)
        {
            ServerKey = serverkey;
            BySpellId = byspell;
        }

        public InventoryRequest(string serverkey, bool byequip)
        {
            ServerKey = serverkey;
            ByEquippable = byequip;
        }

        /// <summary>
        /// ByName and StringType are always set together; StringType is stored as given, with no
        /// range check.
        /// </summary>
        public InventoryRequest(string serverkey, string searchstr, int stringtype)
        {
            ServerKey = serverkey;
            ByName = searchstr;
            StringType = stringtype;
        }
    }
}
