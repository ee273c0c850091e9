/*
 * Exercises InventoryObjectCollection on private indexes and ReadMasterSettingsFile on the shared
 * data folder. The indexes hold a sword (id 1, MeleeWeapon, slot 1, spell 10) and a ring (id 2,
 * Misc, slot 0, spell 20), both held by Bob on server Ord. GetInventory uses one filter per
 * request, chosen in a fixed order, and CharacterUpdate and StorageUpdate replace every index
 * entry of the holder they receive. The settings test writes its own files and restores the
 * running settings when it ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AetherEnums;
using GearData;
using ProtoBuf;
using Xunit;

namespace GearLocker.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the search index's filters and updates, and how the settings
    /// file is read.
    /// </summary>
    [Collection("Locker")]
    public class RuleTests
    {
        private readonly Locker locker;

        public RuleTests(Locker locker)
        {
            this.locker = locker;
        }

        private static int[] Ids(GearLockerMain.InventoryObjectCollection index, InventoryRequest request)
        {
            return index.GetInventory(request).Select(x => x.Id).OrderBy(x => x).ToArray();
        }

        private static GearLockerMain.InventoryObjectCollection SwordAndRing()
        {
            // The collection is a new one, not the program's, so each test starts from an empty
            // index.
            GearLockerMain.InventoryObjectCollection index = new GearLockerMain.InventoryObjectCollection();
            index.CharacterUpdate(Locker.Character("Ord", "Bob",
                Locker.Item(1, "Iron Sword", AObjectClass.MeleeWeapon, "Bob", 1, 10),
                Locker.Item(2, "Gold Ring", AObjectClass.Misc, "Bob", 0, 20)));
            return index;
        }

        [Fact]
        public void GetInventoryUsesOnlyTheFirstFilterSetInItsOrder()
        {
            GearLockerMain.InventoryObjectCollection index = SwordAndRing();

            // Object class beats name, name beats spells, and spells beat the equippable flag.
            // Misc with ByName "Iron Sword" gives the ring, and Armor with that name gives
            // nothing.
            Assert.Equal(new[] { 2 }, Ids(index, new InventoryRequest("Ord", AObjectClass.Misc) { ByName = "Iron Sword" }));
            Assert.Empty(Ids(index, new InventoryRequest("Ord", AObjectClass.Armor) { ByName = "Iron Sword" }));
            Assert.Equal(new[] { 1 }, Ids(index, new InventoryRequest("Ord", "Iron Sword", 0) { BySpellId = { 20 } }));
            // A spell set matches an item holding any of its ids: {20, 99} finds the ring through
            // 20, {99} finds nothing, and ByEquippable is ignored in both.
            Assert.Equal(new[] { 2 }, Ids(index, new InventoryRequest("Ord", new HashSet<int> { 20, 99 }) { ByEquippable = true }));
            Assert.Empty(Ids(index, new InventoryRequest("Ord", new HashSet<int> { 99 }) { ByEquippable = true }));
            // The bool constructor asks for equippable items, so the sword with slot 1 is returned
            // and the ring with slot 0 is not.
            Assert.Equal(new[] { 1 }, Ids(index, new InventoryRequest("Ord", true)));
            Assert.Equal(new[] { 1, 2 }, Ids(index, new InventoryRequest("Ord")));
            Assert.Empty(Ids(index, new InventoryRequest("NoSuchSrv")));
        }

        [Fact]
        public void GetInventoryStringTypesLookUpHolderFragmentOrExactName()
        {
            GearLockerMain.InventoryObjectCollection index = SwordAndRing();

            // The int picks the lookup: 1 by holder, 2 by a fragment of the name matched
            // regardless of case, 0 by the exact name. "iron" with 0 finds nothing, because exact
            // matching takes no fragments.
            Assert.Equal(new[] { 1, 2 }, Ids(index, new InventoryRequest("Ord", "Bob", 1)));
            Assert.Equal(new[] { 1 }, Ids(index, new InventoryRequest("Ord", "iron", 2)));
            Assert.Equal(new[] { 1 }, Ids(index, new InventoryRequest("Ord", "Iron Sword", 0)));
            Assert.Empty(Ids(index, new InventoryRequest("Ord", "iron", 0)));
            // Type 1 with an item name that is no holder still returns the sword of that name.
            Assert.Equal(new[] { 1 }, Ids(index, new InventoryRequest("Ord", "Iron Sword", 1)));
        }

        [Fact]
        public void UpdatesReplaceOneHoldersItemsInEveryIndex()
        {
            GearLockerMain.InventoryObjectCollection index = new GearLockerMain.InventoryObjectCollection();
            index.CharacterUpdate(Locker.Character("Idx", "Bob", Locker.Item(1, "Iron Sword", AObjectClass.MeleeWeapon, "Bob", 1, 10)));
            index.CharacterUpdate(Locker.Character("Idx", "Ann", Locker.Item(2, "Iron Sword", AObjectClass.MeleeWeapon, "Ann", 1, 10)));
            // Chest items carry the ChestKey, Idx_Box, as their holder.
            ServerStorageTracking chest = new ServerStorageTracking("Idx", 5) { ChestKey = "Idx_Box" };
            chest.StorageChestItems.Add(Locker.Item(3, "Iron Sword", AObjectClass.MeleeWeapon, "Idx_Box", 1, 10));
            index.StorageUpdate(chest);

            // Each update carries the holder's full new item list: Bob now has only ring 4, and
            // the same chest object, cleared and refilled, has only ring 5.
            index.CharacterUpdate(Locker.Character("Idx", "Bob", Locker.Item(4, "Gold Ring", AObjectClass.Misc, "Bob")));
            chest.StorageChestItems.Clear();
            chest.StorageChestItems.Add(Locker.Item(5, "Gold Ring", AObjectClass.Misc, "Idx_Box"));
            index.StorageUpdate(chest);

            // Swords 1 and 3 must be gone from every index (class, exact name, fragment, spell,
            // equippable and holder), leaving only Ann's sword 2, which no update touched.
            Assert.Equal(new[] { 2 }, Ids(index, new InventoryRequest("Idx", AObjectClass.MeleeWeapon)));
            Assert.Equal(new[] { 2 }, Ids(index, new InventoryRequest("Idx", "Iron Sword", 0)));
            Assert.Equal(new[] { 2 }, Ids(index, new InventoryRequest("Idx", "sword", 2)));
            Assert.Equal(new[] { 2 }, Ids(index, new InventoryRequest("Idx", new HashSet<int> { 10 })));
            Assert.Equal(new[] { 2 }, Ids(index, new InventoryRequest("Idx", true)));
            Assert.Equal(new[] { 4 }, Ids(index, new InventoryRequest("Idx", "Bob", 1)));
            Assert.Equal(new[] { 5 }, Ids(index, new InventoryRequest("Idx", "Idx_Box", 1)));
            Assert.Equal(new[] { 4, 5 }, Ids(index, new InventoryRequest("Idx", AObjectClass.Misc)));
        }

        [Fact]
        public void ReadMasterSettingsFileReadsTheMainFileThenTheBackupThenMakesDefaults()
        {
            string main = Path.Combine(Locker.Gear, "Settings.proto");
            string backup = Path.Combine(Locker.Gear, "Settings.pbak");
            MasterSettings running = GearLockerMain.sMasterSettings;
            try
            {
                WriteSettings(main, "Main_Bob");
                WriteSettings(backup, "Backup_Bob");
                locker.Main.ReadMasterSettingsFile();
                Assert.Equal("Main_Bob", GearLockerMain.sMasterSettings.CharacterSettingsHash.Single().CharacterKey);

                File.Delete(main);
                // With the main file missing, the backup is read.
                locker.Main.ReadMasterSettingsFile();
                Assert.Equal("Backup_Bob", GearLockerMain.sMasterSettings.CharacterSettingsHash.Single().CharacterKey);

                File.Delete(backup);
                string errors = Locker.Errors();
                // With neither file, defaults with one profile are made and written to
                // Settings.proto, and LockerErr.txt is left unchanged, so the missing files are
                // not logged as errors.
                locker.Main.ReadMasterSettingsFile();
                Assert.Empty(GearLockerMain.sMasterSettings.CharacterSettingsHash);
                Assert.Single(Locker.SavedSettings().Profiles.ProfileTracking);
                Assert.Equal(errors, Locker.Errors());
            }
            finally
            {
                // Restores the startup settings and rewrites Settings.proto, because later tests
                // read and change the same shared state and file.
                GearLockerMain.sMasterSettings = running;
                locker.Main.SaveMasterSettingsFile();
            }
        }

        private static void WriteSettings(string file, string characterKey)
        {
            // Each file holds a single CharacterSettings key, so that key shows which file was
            // read.
            MasterSettings settings = new MasterSettings();
            settings.CharacterSettingsHash.Add(new CharacterSettings(characterKey));
            using (FileStream stream = File.Create(file))
            {
                Serializer.Serialize(stream, settings);
            }
        }
    }
}
