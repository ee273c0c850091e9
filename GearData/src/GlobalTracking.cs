/*
 * Defines the protobuf-net records that store every server's tracked data. A GlobalTracking holds
 * one ServerTracking per server. Each ServerTracking holds sets of character inventories, storage
 * chests and character stats, and each of those entries carries its ServerKey again. Every
 * collection property creates its set on first read, so callers and protobuf-net can add to it
 * without a null check, even after reading a file that left the member out. SkipConstructor means
 * deserialization runs no constructor and no field initializer, so the lazy getters, not the
 * initializers, are what keep the collections non-null.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GearData
{
    /// <summary>
    /// Every server's stored inventories, chests and character stats, kept in MasterSettings under
    /// tag 4.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class GlobalTracking
    {
        private List<ServerTracking> _ServerTrackingList;
        /// <summary>
        /// The saved file is keyed by the ProtoMember numbers in this file, 600 to 650. If one is
        /// changed, previously saved data under the old number is read into no member.
        /// </summary>
        [ProtoMember(600)]
        public List<ServerTracking> ServerTrackingList
        {
            // A null list is replaced with an empty one on the next read, whether it came from the
            // setter or from a file that held no entries.
            get { return _ServerTrackingList ?? (_ServerTrackingList = new List<ServerTracking>()); }
            set { _ServerTrackingList = value; }
        }
    }

    /// <summary>
    /// One server's character inventories, storage chests and character stats, found by ServerKey.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class ServerTracking
    {
        [ProtoMember(610)]
        public string ServerKey = string.Empty;

        public ServerTracking() { }

        /// <summary>
        /// The sets start empty and are created by their getters when first read.
        /// </summary>
        public ServerTracking(string serverKey)
        {
            ServerKey = serverKey;
        }

        /// <summary>
        /// CharacterInventoryTracking defines no equality of its own, so this set compares entries
        /// by reference. Two entries with the same CharacterKey can both be in it, so finding a
        /// character's entry means searching by key.
        /// </summary>
        private HashSet<CharacterInventoryTracking> _CharacterInventoryHash;
        [ProtoMember(611)]
        public HashSet<CharacterInventoryTracking> CharacterInventoryHash
        {
            get { return _CharacterInventoryHash ?? (_CharacterInventoryHash = new HashSet<CharacterInventoryTracking>()); }
            set { _CharacterInventoryHash = value; }
        }

        private HashSet<ServerStorageTracking> _ServerStorageHash;
        [ProtoMember(612)]
        public HashSet<ServerStorageTracking> ServerStorageHash
        {
            get { return _ServerStorageHash ?? (_ServerStorageHash = new HashSet<ServerStorageTracking>()); }
            set { _ServerStorageHash = value; }
        }

        private HashSet<CharacterStatsTracking> _CharacterTrackingHash;
        [ProtoMember(613)]
        public HashSet<CharacterStatsTracking> CharacterTrackingHash
        {
            get { return _CharacterTrackingHash ?? (_CharacterTrackingHash = new HashSet<CharacterStatsTracking>()); }
            set { _CharacterTrackingHash = value; }
        }
    }

    /// <summary>
    /// The items one character carries. CharacterKey identifies the character; CharacterName is the
    /// holder name its items carry in OwnerOrChest.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class CharacterInventoryTracking
    {
        [ProtoMember(620)]
        public string ServerKey = string.Empty;

        [ProtoMember(621)]
        public string CharacterKey = string.Empty;

        [ProtoMember(622)]
        public string CharacterName = string.Empty;

        public CharacterInventoryTracking() { }

        /// <summary>
        /// CharacterName stays empty unless the caller sets it, as the tests' Character helper does
        /// with an object initializer.
        /// </summary>
        public CharacterInventoryTracking(string serverKey, string characterKey)
        {
            ServerKey = serverKey;
            CharacterKey = characterKey;
        }

        private HashSet<InventoryObject> _InventoryItems;
        [ProtoMember(623)]
        public HashSet<InventoryObject> InventoryItems
        {
            get { return _InventoryItems ?? (_InventoryItems = new HashSet<InventoryObject>()); }
            set { _InventoryItems = value; }
        }
    }

    /// <summary>
    /// The items of one storage chest, found by StorageChestGUID. ChestKey is the holder name its
    /// items carry in OwnerOrChest.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class ServerStorageTracking
    {
        [ProtoMember(630)]
        public string ServerKey = string.Empty;

        [ProtoMember(631)]
        public int StorageChestGUID;

        [ProtoMember(632)]
        public string ChestKey = string.Empty;

        [ProtoMember(633)]
        public string OwnerName = string.Empty;

        public ServerStorageTracking() { }

        /// <summary>
        /// ChestKey and OwnerName stay empty until set. The tests set ChestKey to the holder name
        /// the chest's items carry and OwnerName to the character that owns the chest.
        /// </summary>
        public ServerStorageTracking(string serverKey, int chestId)
        {
            ServerKey = serverKey;
            StorageChestGUID = chestId;
        }

        private HashSet<InventoryObject> _StorageChestItems;
        [ProtoMember(634)]
        public HashSet<InventoryObject> StorageChestItems
        {
            get { return _StorageChestItems ?? (_StorageChestItems = new HashSet<InventoryObject>()); }
            set { _StorageChestItems = value; }
        }
    }

    /// <summary>
    /// One character's stats on one server, replaced whole by each store.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class CharacterStatsTracking
    {
        [ProtoMember(640)]
        public string ServerKey = string.Empty;

        [ProtoMember(641)]
        public string CharacterKey = string.Empty;

        /// <summary>
        /// The getter creates an empty CharacterStats when none is stored, so reading the stats of
        /// a new entry never gives null.
        /// </summary>
        private CharacterStats _CharacterStats;
        [ProtoMember(642)]
        public CharacterStats CharacterStats
        {
            get { return _CharacterStats ?? (_CharacterStats = new CharacterStats()); }
            set { _CharacterStats = value; }
        }
    }

    /// <summary>
    /// The only stored stat is Name, which starts empty.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class CharacterStats
    {
        [ProtoMember(650)]
        public string Name = string.Empty;
    }
}
