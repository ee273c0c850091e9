/*
 * Drives the gear locker service the way a client would. Each test serializes data with
 * Locker.Bytes, hands it to a store call, and reads replies back with Locker.Read. It then calls
 * locker.Merge before checking what Locker.SavedSettings, GearLockerMain.sMasterSettings or the
 * item search through locker.Found report. All tests share one Locker fixture through the xUnit
 * collection, so each test uses its own server and character keys to keep clear of the others'
 * data. Saved settings and search results are only checked after a merge, and the tests depend on
 * that order of calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AetherEnums;
using GearData;
using Xunit;

namespace GearLocker.Tests
{
    /// <summary>
    /// The service operations, called with the protobuf bytes a client sends, and the merge of
    /// what they stage by the program's own save timer.
    /// </summary>
    [Collection("Locker")]
    public class ServiceTests
    {
        /// <summary>
        /// Shared fixture, the same instance for every test in the Locker collection, so whatever
        /// one test stores stays visible to the others.
        /// </summary>
        private readonly Locker locker;
        /// <summary>
        /// Every store and request call in these tests goes through this one service object taken
        /// from the fixture.
        /// </summary>
        private readonly GearLockerMain.SendRecSettingsData service;

        public ServiceTests(Locker locker)
        {
            this.locker = locker;
            service = locker.Service;
        }

        /// <summary>
        /// Single throws when the server is missing or listed twice, so each use also checks that
        /// merging left exactly one entry for that server key.
        /// </summary>
        private static ServerTracking Saved(string server)
        {
            return Locker.SavedSettings().GlobalTracking.ServerTrackingList.Single(x => x.ServerKey == server);
        }

        [Fact]
        public void GeneralSettingsStoredAreServedAndSaved()
        {
            GenSettings settings = new GenSettings();
            settings.GearWindowSettings.ButlerHudWidth = 555;

            // The reply is read back under the same key before any merge, so requests answer from
            // staged data as well as saved data.
            service.StoreGeneralSettings(Locker.Bytes(settings), "Gen_Bob");

            Assert.Equal(555, Locker.Read<GenSettings>(service.RequestGeneralSettings("Gen_Bob")).GearWindowSettings.ButlerHudWidth);
            // Saved settings are checked only after this call.
            locker.Merge();
            Assert.Equal(555, Locker.SavedSettings().GeneralSettings.GearWindowSettings.ButlerHudWidth);
        }

        [Fact]
        public void ProfilesStoredAreServedAndSaved()
        {
            ProfileTrackingList profiles = new ProfileTrackingList();
            profiles.ProfileTracking.Add(new SearchListHolder { ProfileName = "Hunting" });

            service.StoreProfiles(Locker.Bytes(profiles), "Prof_Bob");

            Assert.Equal("Hunting", Locker.Read<ProfileTrackingList>(service.RequestProfiles("Prof_Bob")).ProfileTracking.Single().ProfileName);
            locker.Merge();
            Assert.Equal("Hunting", Locker.SavedSettings().Profiles.ProfileTracking.Single().ProfileName);
        }

        [Fact]
        public void CharacterSettingsStartAsDefaultsAndAreReplacedByKey()
        {
            // A request for an unknown key answers with fresh settings carrying that key and an
            // empty slot list; the assert after the merge shows the request itself added them to
            // the master settings.
            CharacterSettings settings = Locker.Read<CharacterSettings>(service.RequestCharacterSettings("Set_Bob"));
            Assert.Equal("Set_Bob", settings.CharacterKey);
            Assert.Empty(settings.ValetSlotsList);
            locker.Merge();
            Assert.Contains(GearLockerMain.sMasterSettings.CharacterSettingsHash, x => x.CharacterKey == "Set_Bob");

            settings.ValetSlotsList.Add(7);
            // No key is passed here; the asserts below use Single on Set_Bob, so this store
            // replaced the earlier entry instead of adding a second one.
            service.StoreCharacterSettings(Locker.Bytes(settings));

            locker.Merge();
            Assert.Equal(new[] { 7 }, Locker.SavedSettings().CharacterSettingsHash.Single(x => x.CharacterKey == "Set_Bob").ValetSlotsList);
            Assert.Equal(new[] { 7 }, Locker.Read<CharacterSettings>(service.RequestCharacterSettings("Set_Bob")).ValetSlotsList);
        }

        [Fact]
        public void CharacterInventoryIsMergedSavedIndexedAndReplacedByKey()
        {
            // The error log text is captured first so that the final assert shows the whole test
            // logged nothing new.
            string errors = Locker.Errors();
            // This request registers InvSrv and the character before the first store, unlike
            // LateSrv further down.
            CharacterInventoryTracking bob = Locker.Read<CharacterInventoryTracking>(service.RequestCharacterInventory("InvSrv", "InvSrv_Bob"));
            Assert.Equal("InvSrv_Bob", bob.CharacterKey);
            Assert.Empty(bob.InventoryItems);

            bob.CharacterName = "Bob";
            bob.InventoryItems.Add(Locker.Item(301, "Iron Sword", AObjectClass.MeleeWeapon, "Bob"));
            service.StoreCharacterInventory(Locker.Bytes(bob));

            locker.Merge();
            Assert.Equal(301, Saved("InvSrv").CharacterInventoryHash.Single().InventoryItems.Single().Id);
            // The merge fed the search index: item 301 is found by name.
            Assert.Equal(new[] { 301 }, locker.Found(new InventoryRequest("InvSrv", "Iron Sword", 0)));

            bob.InventoryItems.Clear();
            bob.InventoryItems.Add(Locker.Item(302, "Gold Ring", AObjectClass.Misc, "Bob"));
            service.StoreCharacterInventory(Locker.Bytes(bob));

            locker.Merge();
            Assert.Equal(302, Saved("InvSrv").CharacterInventoryHash.Single().InventoryItems.Single().Id);
            Assert.Equal(new[] { 302 }, locker.Found(new InventoryRequest("InvSrv", "Bob", 1)));
            // After the second store only 302 is saved and 301 no longer matches, so a store
            // replaces the character's whole item list and the index follows it.
            Assert.Empty(locker.Found(new InventoryRequest("InvSrv", "Iron Sword", 0)));

            // An upload for a server no request has added yet is merged with the rest of its batch.
            service.StoreCharacterInventory(Locker.Bytes(Locker.Character("LateSrv", "Ann", Locker.Item(303, "Iron Sword", AObjectClass.MeleeWeapon, "Ann"))));
            // Bob now holds 302 and 304, sent in the same batch as Ann's LateSrv upload; one merge
            // has to save both servers and keep 302.
            bob.InventoryItems.Add(Locker.Item(304, "Iron Sword", AObjectClass.MeleeWeapon, "Bob"));
            service.StoreCharacterInventory(Locker.Bytes(bob));

            locker.Merge();
            Assert.Equal(303, Saved("LateSrv").CharacterInventoryHash.Single().InventoryItems.Single().Id);
            // Sorting makes the check independent of the order in which the items were merged.
            Assert.Equal(new[] { 302, 304 }, Saved("InvSrv").CharacterInventoryHash.Single().InventoryItems.Select(x => x.Id).OrderBy(x => x));
            Assert.Equal(errors, Locker.Errors());
        }

        [Fact]
        public void StorageChestIsMergedSavedAndIndexedUnderItsKey()
        {
            // The chest is requested by server and numeric GUID 42 but stored under a string chest
            // key; the last assert fetches it by GUID again after the merge.
            ServerStorageTracking chest = Locker.Read<ServerStorageTracking>(service.RequestStorage("StoSrv", 42));
            Assert.Equal(42, chest.StorageChestGUID);

            chest.ChestKey = "StoSrv_Bob";
            chest.OwnerName = "Bob";
            chest.StorageChestItems.Add(Locker.Item(401, "Gold Ring", AObjectClass.Misc, "StoSrv_Bob"));
            service.StoreCharacterStorage(Locker.Bytes(chest), "StoSrv_Bob");

            locker.Merge();
            Assert.Equal(401, Saved("StoSrv").ServerStorageHash.Single().StorageChestItems.Single().Id);
            Assert.Equal(new[] { 401 }, locker.Found(new InventoryRequest("StoSrv", "StoSrv_Bob", 1)));
            Assert.Equal(401, Locker.Read<ServerStorageTracking>(service.RequestStorage("StoSrv", 42)).StorageChestItems.Single().Id);
        }

        [Fact]
        public void InventorySearchFindsMergedItemsAndNothingOnAnUnknownServer()
        {
            // Item 701 carries the extra values 1 and 2000; below, the set {2000} finds it, and so
            // does the lowercase fragment "iron" inside "Ancient Iron Sword".
            CharacterInventoryTracking bob = Locker.Character("FindSrv", "Bob", Locker.Item(701, "Ancient Iron Sword", AObjectClass.MeleeWeapon, "Bob", 1, 2000));
            service.RequestCharacterInventory("FindSrv", "FindSrv_Bob");
            service.StoreCharacterInventory(Locker.Bytes(bob));

            locker.Merge();
            Assert.Equal(new[] { 701 }, locker.Found(new InventoryRequest("FindSrv", "iron", 2)));
            Assert.Equal(new[] { 701 }, locker.Found(new InventoryRequest("FindSrv", new HashSet<int> { 2000 })));
            // An unknown server yields an empty result rather than an exception.
            Assert.Empty(locker.Found(new InventoryRequest("NoSuchSrv")));
        }

        [Fact]
        public void CharacterNamesListMergedCharactersOnly()
        {
            CharacterInventoryTracking ann = Locker.Read<CharacterInventoryTracking>(service.RequestCharacterInventory("NameSrv", "NameSrv_Ann"));
            // The requested character is not yet listed, so names come from merged data only.
            Assert.Empty(Locker.Read<List<string>>(service.RequestCharacterNames("NameSrv")));

            ann.CharacterName = "Ann";
            service.StoreCharacterInventory(Locker.Bytes(ann));

            locker.Merge();
            Assert.Equal(new[] { "Ann" }, Locker.Read<List<string>>(service.RequestCharacterNames("NameSrv")));
            Assert.Empty(Locker.Read<List<string>>(service.RequestCharacterNames("NoSuchSrv")));
        }

        [Fact]
        public void CharacterStatsAreMergedAndAnUnknownServerGivesEmptyBytesAndALoggedError()
        {
            // This request registers StatSrv before the stats store, which takes its server and
            // character keys from the object it carries.
            service.RequestCharacterInventory("StatSrv", "StatSrv_Bob");
            CharacterStatsTracking stats = new CharacterStatsTracking { ServerKey = "StatSrv", CharacterKey = "StatSrv_Bob" };
            stats.CharacterStats.Name = "Bob";

            service.StoreCharacterStats(Locker.Bytes(stats));

            locker.Merge();
            Assert.Equal("Bob", Locker.Read<List<CharacterStatsTracking>>(service.RequestCharacterStats("StatSrv")).Single().CharacterStats.Name);
            string errors = Locker.Errors();
            // An unknown server gives an empty byte array and a new log entry, which is why the
            // error text is compared before and after.
            Assert.Empty(service.RequestCharacterStats("NoSuchSrv"));
            Assert.NotEqual(errors, Locker.Errors());
        }

        [Fact]
        public void StoresFromSeveralClientsWhileTheTimerMergesAndTheMenuExportsAreAllSaved()
        {
            service.RequestCharacterInventory("BusySrv", "BusySrv_Bob");
            string errors = Locker.Errors();
            // Each menu export runs on the UI thread through a round of client stores and merges.
            foreach (System.Action export in new System.Action[] { locker.Main.ExportSettings, locker.Main.OutputInventory, locker.Main.OutputMagTools, locker.Main.OutputCSV, locker.Main.OutputCharacterSettings })
            {
                // Four threads each store 200 stats and 200 settings under distinct keys: 4 × 200
                // = 800 characters, the count checked at the end. Every round reuses the same
                // keys, so later rounds replace entries rather than add them.
                Thread[] clients = Enumerable.Range(0, 4).Select(client => new Thread(() =>
                {
                    for (int i = 0; i < 200; i++)
                    {
                        CharacterStatsTracking stats = new CharacterStatsTracking { ServerKey = "BusySrv", CharacterKey = "BusySrv_" + client + "_" + i };
                        stats.CharacterStats.Name = "Bob";
                        service.StoreCharacterStats(Locker.Bytes(stats));
                        service.StoreCharacterSettings(Locker.Bytes(new CharacterSettings(stats.CharacterKey)));
                    }
                })).ToArray();
                // A first call builds the XML serializer, so the calls below overlap the merges;
                // each yields so that the clients get the lock between them.
                export();

                // Starts the program's save timer at once with a 5 ms period, so merges run while
                // the clients store and the export runs.
                locker.Main.ThreadTimer.Change(0, 5);
                foreach (Thread client in clients) client.Start();
                // The export repeats for as long as any client is alive, so exports overlap both
                // the stores and the timer's merges.
                while (clients.Any(client => client.IsAlive)) { export(); Thread.Yield(); }
                foreach (Thread client in clients) client.Join();
            }

            // A last merge picks up whatever was staged after the timer's latest run.
            locker.Merge();
            // All 800 keys from the clients must be saved once each, with none lost to the
            // concurrent merges and exports.
            Assert.Equal(800, Saved("BusySrv").CharacterTrackingHash.Count);
            Assert.Equal(errors, Locker.Errors());
        }

        [Fact]
        public void RemoveCharacterIsTrueOnlyWhenSavedDataWentAndDropsItsItems()
        {
            CharacterInventoryTracking bob = Locker.Character("RemSrv", "Bob", Locker.Item(501, "Iron Sword", AObjectClass.MeleeWeapon, "Bob"));
            service.RequestCharacterInventory("RemSrv", "RemSrv_Bob");
            service.StoreCharacterInventory(Locker.Bytes(bob));
            locker.Merge();
            Assert.Equal(new[] { 501 }, locker.Found(new InventoryRequest("RemSrv")));

            // Removal takes the character name, not the key. It returns true because saved data
            // went, and the items leave the search and the master settings at once without a
            // merge.
            Assert.True(service.RemoveCharacter("RemSrv", "Bob"));
            Assert.Empty(locker.Found(new InventoryRequest("RemSrv")));
            Assert.Empty(GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList.Single(x => x.ServerKey == "RemSrv").CharacterInventoryHash);
            // A second removal finds nothing saved, so it reports false.
            Assert.False(service.RemoveCharacter("RemSrv", "Bob"));
        }
    }
}
