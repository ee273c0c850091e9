/*
 * Checks InventoryObject's derived stats against the raw values of the AetherObject it wraps, its
 * equality by id, and a round trip of the MToolsExport dictionaries through XmlSerializer. Each
 * stat case builds an item with Locker.Item and adds one long value, so the expected result
 * depends on that key alone.
 */
using System.IO;
using System.Xml.Serialization;
using AetherEnums;
using AetherFilter;
using GearData;
using Xunit;

namespace GearLocker.Tests
{
    /// <summary>
    /// InventoryObject's stats read from the wrapped item, its equality, and the XML dictionary
    /// of the Mag-SuitBuilder export.
    /// </summary>
    public class GearDataTests
    {
        /// <summary>
        /// Locker.Item has already stored EquipableSlots, so the added key is the only other long
        /// value and a stat reading any other key sees 0.
        /// </summary>
        private static InventoryObject With(AObjectClass objectClass, ALongValueKeys key, long value)
        {
            InventoryObject item = Locker.Item(1, "Thing", objectClass, "Bob");
            item.aetherObject.LongVals.Add(new KeyLong { Key = (int)key, Val = value });
            return item;
        }

        /// <summary>
        /// Each class reads its own key. A wand's DamageType is ignored (16 gives 0) while its
        /// WandElemDmgType is returned, armor gives 0 for any key, and a missile weapon's -1 comes
        /// back as 0. For Misc, an outline of 128 gives 8 and 2 gives 0.
        /// </summary>
        [Theory]
        [InlineData(AObjectClass.MeleeWeapon, ALongValueKeys.DamageType, 4, 4)]
        [InlineData(AObjectClass.MissileWeapon, ALongValueKeys.DamageType, -1, 0)]
        [InlineData(AObjectClass.WandStaffOrb, ALongValueKeys.WandElemDmgType, 16, 16)]
        [InlineData(AObjectClass.WandStaffOrb, ALongValueKeys.DamageType, 16, 0)]
        [InlineData(AObjectClass.Misc, ALongValueKeys.IconOutline, 128, 8)]
        [InlineData(AObjectClass.Misc, ALongValueKeys.IconOutline, 2, 0)]
        [InlineData(AObjectClass.Armor, ALongValueKeys.DamageType, 4, 0)]
        public void ElementalTypeReadsTheKeyOfItsClass(AObjectClass objectClass, ALongValueKeys key, long value, int expected)
        {
            Assert.Equal(expected, With(objectClass, key, value).ElementalType);
        }

        /// <summary>
        /// Overlay 29730 maps to 50 and 29736 to 200. An overlay with no mapping, 29737, gives 0.
        /// </summary>
        [Theory]
        [InlineData(29730, 50)]
        [InlineData(29736, 200)]
        [InlineData(29737, 0)]
        public void EssenceLevelMapsTheIconOverlay(long overlay, int expected)
        {
            Assert.Equal(expected, With(AObjectClass.Misc, ALongValueKeys.IconOverlay, overlay).EssenceLevel);
        }

        /// <summary>
        /// Melee weapons return their stored category, but a wand's 5 becomes 12. Misc items are
        /// mapped by Icon to 13, 14 or 15, and any other icon gives 0, as does armor.
        /// </summary>
        [Theory]
        [InlineData(AObjectClass.MeleeWeapon, ALongValueKeys.WeaponMasteryCategory, 5, 5)]
        [InlineData(AObjectClass.WandStaffOrb, ALongValueKeys.WeaponMasteryCategory, 5, 12)]
        [InlineData(AObjectClass.Misc, ALongValueKeys.Icon, 7664, 13)]
        [InlineData(AObjectClass.Misc, ALongValueKeys.Icon, 29746, 14)]
        [InlineData(AObjectClass.Misc, ALongValueKeys.Icon, 13383, 15)]
        [InlineData(AObjectClass.Misc, ALongValueKeys.Icon, 29747, 0)]
        [InlineData(AObjectClass.Armor, ALongValueKeys.WeaponMasteryCategory, 5, 0)]
        public void WeaponMasteryCategoryByClass(AObjectClass objectClass, ALongValueKeys key, long value, int expected)
        {
            Assert.Equal(expected, With(objectClass, key, value).WeaponMasteryCategory);
        }

        /// <summary>
        /// Halves round to the even neighbour: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        [Theory]
        [InlineData(2.5, 2)]
        [InlineData(3.5, 4)]
        public void SalvageWorkmanshipRoundsHalvesToEven(double workmanship, int expected)
        {
            InventoryObject item = Locker.Item(1, "Salvage", AObjectClass.Misc, "Bob");
            item.aetherObject.DoubleVals.Add(new KeyDouble { Key = (int)ADoubleValueKeys.SalvageWorkmanship, Val = workmanship });
            Assert.Equal(expected, item.SalvageWorkmanship);
        }

        [Fact]
        public void InventoryObjectsAreEqualByIdAlone()
        {
            // Id 7 is shared by items with different name, class and holder, yet == and the hash
            // codes both match. A different id compares unequal, a comparison with null is false,
            // and Equals with a non-item is false.
            InventoryObject sword = Locker.Item(7, "Iron Sword", AObjectClass.MeleeWeapon, "Bob");
            InventoryObject sameId = Locker.Item(7, "Gold Ring", AObjectClass.Misc, "Ann");

            Assert.True(sword == sameId);
            Assert.Equal(sword.GetHashCode(), sameId.GetHashCode());
            Assert.True(sword != Locker.Item(8, "Iron Sword", AObjectClass.MeleeWeapon, "Bob"));
            Assert.False(sword == null);
            Assert.False(sword.Equals("Iron Sword"));
        }

        [Fact]
        public void SerializableDictionaryIsWrittenAndReadBack()
        {
            // BoolValues is never filled, to check that an empty dictionary reads back empty
            // rather than null.
            MToolsExport.MyWorldObject written = new MToolsExport.MyWorldObject { Id = 5 };
            written.DoubleValues.Add(2, 0.5);
            written.IntValues.Add(3, 7);
            written.StringValues.Add(1, "Iron Sword");
            XmlSerializer serializer = new XmlSerializer(typeof(MToolsExport.MyWorldObject));
            StringWriter xml = new StringWriter();
            serializer.Serialize(xml, written);

            MToolsExport.MyWorldObject read = (MToolsExport.MyWorldObject)serializer.Deserialize(new StringReader(xml.ToString()));

            Assert.Empty(read.BoolValues);
            Assert.Equal(0.5, read.DoubleValues[2]);
            Assert.Equal(7, read.IntValues[3]);
            Assert.Equal("Iron Sword", read.StringValues[1]);
            Assert.Equal(5, read.Id);
        }
    }
}
