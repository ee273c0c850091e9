/*
 * Drives GearLockerMain through the shared Locker: the start on an empty folder, export and import
 * of the settings, the XML, CSV and Mag-Tools exports, and the exit. Each test adds its data to
 * the running static sMasterSettings under its own server or character key, such as MoveSrv or
 * Exit_Bob, so tests in the collection do not see each other's entries. Results are checked in the
 * files the program writes, in its log and through the service calls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using AetherEnums;
using AetherFilter;
using GearData;
using ProtoBuf;
using Xunit;

namespace GearLocker.Tests
{
    /// <summary>
    /// The start, the menu's GearLockerMain calls and the exit's save.
    /// </summary>
    [Collection("Locker")]
    public class ProgramTests
    {
        private readonly Locker locker;

        public ProgramTests(Locker locker)
        {
            this.locker = locker;
        }

        [Fact]
        public void StartOnAnEmptyFolderCreatesSettingsAndOpensTheHost()
        {
            Assert.Equal(string.Empty, locker.ErrorsAtStart);
            string log = locker.LogAtStart;
            Assert.Contains("Created New Settings File.", log);
            Assert.Contains("LockerHost Opened.", log);
            Assert.NotEmpty(Locker.SavedSettings().Profiles.ProfileTracking);

            // The start's assembly resolver leaves a name it has no place for to the runtime.
            MethodInfo resolve = typeof(NotificationIcon).GetMethod("MyResolveEventHandler", BindingFlags.NonPublic | BindingFlags.Instance);
            // GetUninitializedObject creates the icon without running NotificationIcon's
            // constructor, so only the handler itself is exercised.
            object icon = FormatterServices.GetUninitializedObject(typeof(NotificationIcon));
            Assert.Null(resolve.Invoke(icon, new object[] { null, new ResolveEventArgs("GearLocker.XmlSerializers, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null") }));
        }

        [Fact]
        public void ExportThenImportRestoresSettingsSavesThemAndRebuildsTheIndex()
        {
            ServerTracking server = new ServerTracking("MoveSrv");
            server.CharacterInventoryHash.Add(Locker.Character("MoveSrv", "Bob", Locker.Item(201, "Iron Sword", AObjectClass.MeleeWeapon, "Bob")));
            GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList.Add(server);
            GearLockerMain.sMasterSettings.GeneralSettings.GearWindowSettings.ButlerHudWidth = 321;
            // As the read below shows, Transfer.gz holds the whole MasterSettings as protobuf
            // inside gzip.
            locker.Main.ExportSettings();

            using (FileStream file = File.OpenRead(Path.Combine(Locker.Gear, "Transfer.gz")))
            using (GZipStream unzipped = new GZipStream(file, CompressionMode.Decompress))
            {
                Assert.Contains(Serializer.Deserialize<MasterSettings>(unzipped).GlobalTracking.ServerTrackingList, x => x.ServerKey == "MoveSrv");
            }

            // With the server removed from the running settings, only the import can bring it
            // back.
            GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList.Remove(server);
            // The import is checked three ways: in the running settings, in Settings.proto on
            // disk, and through the service, where ButlerHudWidth 321 comes back for MoveSrv_Bob
            // and item 201 is found in the rebuilt index.
            locker.Main.ImportSettings();

            Assert.Contains(GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList, x => x.ServerKey == "MoveSrv");
            Assert.Contains(Locker.SavedSettings().GlobalTracking.ServerTrackingList, x => x.ServerKey == "MoveSrv");
            Assert.Equal(321, Locker.Read<GenSettings>(locker.Service.RequestGeneralSettings("MoveSrv_Bob")).GearWindowSettings.ButlerHudWidth);
            Assert.Equal(new[] { 201 }, locker.Found(new InventoryRequest("MoveSrv")));
        }

        [Fact]
        public void ImportWithNoTransferFileLogsAndChangesNothing()
        {
            // File.Delete does nothing when the file is missing, so this works whether or not the
            // export test ran first.
            File.Delete(Path.Combine(Locker.Gear, "Transfer.gz"));
            MasterSettings before = GearLockerMain.sMasterSettings;

            locker.Main.ImportSettings();

            // The same instance means the running settings were neither replaced nor reloaded.
            Assert.Same(before, GearLockerMain.sMasterSettings);
            Assert.EndsWith("No transfer settings file exists.", Locker.Log().TrimEnd());
        }

        [Fact]
        public void MagToolsExportWritesStoredValuesAndLeavesSpell6147OutOfCharacterFiles()
        {
            InventoryObject sword = Locker.Item(101, "Iron Sword", AObjectClass.MeleeWeapon, "Bob");
            sword.aetherObject.LongVals.Add(new KeyLong { Key = (int)ALongValueKeys.DamageType, Val = 4 });
            ServerTracking server = new ServerTracking("MagSrv");
            // Item 102 carries spell 6147 in Bob's own inventory, and the asserts expect
            // Bob.Inventory.xml to hold only item 101.
            server.CharacterInventoryHash.Add(Locker.Character("MagSrv", "Bob", sword, Locker.Item(102, "Mana Stone", AObjectClass.Misc, "Bob", 0, 6147)));
            ServerStorageTracking chest = new ServerStorageTracking("MagSrv", 9) { ChestKey = "MagSrv_Bob", OwnerName = "Bob" };
            // Item 103 carries the same spell in a chest yet appears in the storage file, so the
            // spell is left out of character files only.
            chest.StorageChestItems.Add(Locker.Item(103, "Mana Stone", AObjectClass.Misc, "MagSrv_Bob", 0, 6147));
            server.ServerStorageHash.Add(chest);
            GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList.Add(server);

            locker.Main.OutputMagTools();

            // Mag-Tools files go to a folder named GF plus the server key, under Decal Plugins
            // rather than GearFoundry.
            string folder = Path.Combine(Locker.Plugins, "Mag-Tools", "GFMagSrv");
            XmlDocument character = new XmlDocument();
            character.Load(Path.Combine(folder, "Bob.Inventory.xml"));
            Assert.Equal("101", character.SelectSingleNode("//MyWorldObject/Id").InnerText);
            Assert.Single(character.SelectNodes("//MyWorldObject"));
            // The XPath finds the IntValues entry keyed by DamageType's number and expects the 4
            // stored on the sword.
            Assert.Equal("4", character.SelectSingleNode("//IntValues/item[key/int='" + (int)ALongValueKeys.DamageType + "']/value/int").InnerText);

            XmlDocument storage = new XmlDocument();
            // The storage file is named from the chest's OwnerName, as "Bob's Storage", not from
            // its ChestKey.
            storage.Load(Path.Combine(folder, "Bob's Storage.Inventory.xml"));
            Assert.Equal("103", storage.SelectSingleNode("//MyWorldObject/Id").InnerText);
        }

        [Fact]
        public void XmlAndCsvExportsWriteTheirFiles()
        {
            ServerTracking server = new ServerTracking("CsvSrv");
            server.CharacterInventoryHash.Add(Locker.Character("CsvSrv", "Bob", Locker.Item(601, "Iron Sword", AObjectClass.MeleeWeapon, "Bob")));
            GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList.Add(server);
            // This CharacterSettings gives CharSettings.xml an entry to check.
            GearLockerMain.sMasterSettings.CharacterSettingsHash.Add(new CharacterSettings("CsvSrv_Bob"));

            locker.Main.OutputInventory();
            locker.Main.OutputCSV();
            locker.Main.OutputCharacterSettings();
            locker.Main.OutputSearchLists();
            locker.Main.OutputGeneralSettings();

            Assert.Contains("<CharacterName>Bob</CharacterName>", File.ReadAllText(Path.Combine(Locker.Gear, "XMLInventory.xml")));
            Assert.True(Directory.Exists(Path.Combine(Locker.Gear, "CSVExport", "CsvSrv")));
            Assert.Contains("<CharacterKey>CsvSrv_Bob</CharacterKey>", File.ReadAllText(Path.Combine(Locker.Gear, "CharSettings.xml")));
            Assert.Contains("<SearchListHolder", File.ReadAllText(Path.Combine(Locker.Gear, "SearchLists.xml")));
            Assert.Contains("<GearWindowSettings>", File.ReadAllText(Path.Combine(Locker.Gear, "GenSettings.xml")));
        }

        [Fact]
        public void ExitClosesTheHostAndSavesTheSettings()
        {
            GearLockerMain.sMasterSettings.CharacterSettingsHash.Add(new CharacterSettings("Exit_Bob"));
            // Exit_Bob goes straight into the running settings, while Exit_Ann is only staged
            // through the service; both must reach the saved file.
            locker.Service.StoreCharacterSettings(Locker.Bytes(new CharacterSettings("Exit_Ann")));

            locker.Main.ExecuteOnClose();

            string log = Locker.Log();
            Assert.EndsWith("Saved Settings.", log.TrimEnd());
            // InRange(closed, 0, updated) checks that the close was logged and that Exit_Ann's
            // staged update was merged after it, with the save logged last.
            Assert.InRange(log.LastIndexOf("LockerHost Closed."), 0, log.LastIndexOf("Updated character settings for Exit_Ann"));
            Assert.Contains(Locker.SavedSettings().CharacterSettingsHash, x => x.CharacterKey == "Exit_Bob");
            Assert.Contains(Locker.SavedSettings().CharacterSettingsHash, x => x.CharacterKey == "Exit_Ann");
        }
    }
}
