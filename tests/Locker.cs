/*
 * Sets up the fixture every [Collection("Locker")] test class receives: a fresh data folder, one
 * started GearLockerMain, and the log and error text the start left. The static helpers read the
 * files the program writes, serialize with protobuf-net, and build items and characters for the
 * indexes. Merge fires the program's own timer and watches its private savesettings flag, so tests
 * that stage data through Service call it before reading what was merged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AetherEnums;
using AetherFilter;
using GearData;
using GearLocker;
using ProtoBuf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GearLocker.Tests
{
    /// <summary>
    /// The program as its start joins it: GearLockerMain.ExecuteOnStartup once per run, on an
    /// empty data folder under the test host's own HOME.
    /// </summary>
    public class Locker
    {
        /// <summary>
        /// On Unix, Personal follows HOME, which tests/test.runsettings is expected to point at a
        /// throwaway folder, and every path below lives there.
        /// </summary>
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public static readonly string Plugins = Path.Combine(Home, "Decal Plugins");
        public static readonly string Gear = Path.Combine(Plugins, "GearFoundry");

        public readonly GearLockerMain Main = new GearLockerMain();
        public readonly GearLockerMain.SendRecSettingsData Service = new GearLockerMain.SendRecSettingsData();
        public readonly string ErrorsAtStart;
        public readonly string LogAtStart;

        public Locker()
        {
            // The constructor deletes the plugins folder recursively, so it refuses to run against
            // any home not named GearLockerTestHome.
            if (Path.GetFileName(Home) != "GearLockerTestHome")
            {
                throw new InvalidOperationException("HOME is not the test home: run through tests/test.runsettings.");
            }
            if (Directory.Exists(Plugins)) Directory.Delete(Plugins, true);
            Directory.CreateDirectory(Gear);
            Main.ExecuteOnStartup();
            ErrorsAtStart = Errors();
            LogAtStart = Log();
        }

        public static string Errors()
        {
            string file = Path.Combine(Gear, "LockerErr.txt");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        public static string Log()
        {
            return File.ReadAllText(Path.Combine(Gear, "GearLocker.log"));
        }

        public static MasterSettings SavedSettings()
        {
            using (FileStream stream = File.OpenRead(Path.Combine(Gear, "Settings.proto")))
            {
                return Serializer.Deserialize<MasterSettings>(stream);
            }
        }

        /// <summary>
        /// The flag is a private static of GearLockerMain, so it is read by reflection; Merge waits
        /// while it is true.
        /// </summary>
        private static readonly FieldInfo Pending = typeof(GearLockerMain).GetField("savesettings", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Fires the program's own save timer now and waits until it has merged and saved what
        /// was staged. Files are read only after the save, so the test never
        /// holds one open while the program writes it.
        /// </summary>
        public void Merge()
        {
            // A due time of 0 fires the timer at once and then every 10 seconds. The loop polls
            // every 50 ms and fails the test if the flag is still set after 15 seconds.
            Main.ThreadTimer.Change(0, 10000);
            DateTime until = DateTime.Now.AddSeconds(15);
            while ((bool)Pending.GetValue(null))
            {
                Assert.True(DateTime.Now < until, "The timer merge did not happen.");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The ids of the items RequestInventory sends back, in order.
        /// </summary>
        public int[] Found(InventoryRequest request)
        {
            // Ids are sorted ascending, so tests can compare against a fixed array whatever order
            // the service returns.
            return Read<List<InventoryObject>>(Service.RequestInventory(request)).Select(x => x.Id).OrderBy(x => x).ToArray();
        }

        public static byte[] Bytes<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static T Read<T>(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return Serializer.Deserialize<T>(stream);
            }
        }

        /// <summary>
        /// EquipableSlots is always stored, as 0 when no slot is given. As the rule tests show,
        /// slot 0 counts as not equippable and slot 1 as equippable.
        /// </summary>
        public static InventoryObject Item(int id, string name, AObjectClass objectClass, string holder, long slot = 0, params int[] spells)
        {
            AetherObject ao = new AetherObject { Id = id, Name = name, ObjectClass = objectClass };
            ao.LongVals.Add(new KeyLong { Key = (int)ALongValueKeys.EquipableSlots, Val = slot });
            ao.Spells.UnionWith(spells);
            return new InventoryObject(ao, holder);
        }

        public static CharacterInventoryTracking Character(string server, string name, params InventoryObject[] items)
        {
            // CharacterKey joins server and name with an underscore: ("Ord", "Bob") gives
            // "Ord_Bob", the key the service and settings are looked up by.
            CharacterInventoryTracking character = new CharacterInventoryTracking(server, server + "_" + name) { CharacterName = name };
            character.InventoryItems.UnionWith(items);
            return character;
        }
    }

    /// <summary>
    /// One Locker, and so one start, is shared by every class in this collection. With
    /// parallelization off for the assembly, those classes never touch the static settings at the
    /// same time.
    /// </summary>
    [CollectionDefinition("Locker")]
    public class LockerCollection : ICollectionFixture<Locker> { }
}
