/*
 * Defines the whole persisted settings tree as protobuf-net contracts. MasterSettings is the root:
 * it holds one GenSettings of per-feature option groups, a set of per-character records, the
 * active search lists, global tracking and a list of saved search-list profiles. Serialization
 * walks down from the root through each member tagged with ProtoMember, and UseProtoMembersOnly
 * leaves untagged members out. SkipConstructor is set on every contract, so deserialization runs
 * neither constructors nor field initializers. Every reference-typed property therefore uses a
 * lazy getter that creates and stores an empty instance on first read, and none of these getters
 * returns null.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GearData
{
    /// <summary>
    /// Root of the tree. Tags 1-5 identify each property in the stream, so renumbering a tag would
    /// send previously saved data to the wrong member or drop it.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class MasterSettings
    {      
        private GenSettings _GeneralSettings;
        [ProtoMember(1)]
        public GenSettings GeneralSettings
        {
            // The null-coalescing assignment both returns and caches the new GenSettings, so later
            // reads get the same instance and changes made through it are kept. Assigning null
            // through the setter only resets it until the next read creates a fresh default.
            get { return _GeneralSettings ?? (_GeneralSettings = new GenSettings()); }
            set { _GeneralSettings = value; }
        }

        /// <summary>
        /// CharacterSettings overrides neither Equals nor GetHashCode, so this set compares by
        /// reference. Two records with the same ServerKey, AccountKey and CharacterKey can both be
        /// present, and a lookup with a newly built instance will not find an existing record;
        /// finding a character means scanning the set and comparing keys.
        /// </summary>
        private HashSet<CharacterSettings> _CharacterSettingsHash;
        [ProtoMember(2)]
        public HashSet<CharacterSettings> CharacterSettingsHash
        {
            get { return _CharacterSettingsHash ?? (_CharacterSettingsHash = new HashSet<CharacterSettings>()); }
            set { _CharacterSettingsHash = value; }
        }

        /// <summary>
        /// Holds the active search lists. The same SearchListHolder type is also used for each
        /// saved entry in Profiles, but the two are stored under different tags and share no
        /// instance.
        /// </summary>
        private SearchListHolder _SearchListHolder;
        [ProtoMember(3)]
        public SearchListHolder SearchListHolder
        {
            get { return _SearchListHolder ?? (_SearchListHolder = new SearchListHolder()); }
            set { _SearchListHolder = value; }
        }

        private GlobalTracking _GlobalTracking;
        [ProtoMember(4)]
        public GlobalTracking GlobalTracking
        {
            get { return _GlobalTracking ?? (_GlobalTracking = new GlobalTracking()); }
            set { _GlobalTracking = value; }
        }

        private ProfileTrackingList _Profiles;
        [ProtoMember(5)]
        public ProfileTrackingList Profiles
        {
            get { return _Profiles ?? (_Profiles = new ProfileTrackingList()); }
            set { _Profiles = value; }
        }
    }

    /// <summary>
    /// Wraps the profile list in its own message: tag 5 in the root points to this object, and the
    /// list is tag 9 inside it. Repeated fields keep their order, so profile order survives a save
    /// and load.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class ProfileTrackingList
    {
        private List<SearchListHolder> _ProfileTracking;
        [ProtoMember(9)]
        public List<SearchListHolder> ProfileTracking
        {
            get { return _ProfileTracking ?? (_ProfileTracking = new List<SearchListHolder>()); }
            set { _ProfileTracking = value; }
        }
    }

    /// <summary>
    /// Groups the per-feature settings objects under tags 10-19 and three plain flags under tags
    /// 20-22. Tag numbers are scoped to each message, so a number only has to be unique within this
    /// class.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class GenSettings
    {
        private GearWindowSettings _GearWindowSettings;
        [ProtoMember(10)]
        public GearWindowSettings GearWindowSettings
        {
            get { return _GearWindowSettings ?? (_GearWindowSettings = new GearWindowSettings()); }
            set { _GearWindowSettings = value; }
        }

        private FoundrySettings _FoundrySettings;
        [ProtoMember(11)]
        public FoundrySettings FoundrySettings
        {
            get { return _FoundrySettings ?? (_FoundrySettings = new FoundrySettings()); }
            set { _FoundrySettings = value; }
        }

        private RemoteGearSettings _RemoteGearSettings;
        [ProtoMember(12)]
        public RemoteGearSettings RemoteGearSettings
        {
            get { return _RemoteGearSettings ?? (_RemoteGearSettings = new RemoteGearSettings()); }
            set { _RemoteGearSettings = value; }
        }

        private GearTacticianSettings _GearTacticianSettings;
        [ProtoMember(13)]
        public GearTacticianSettings GearTacticianSettings
        {
            get { return _GearTacticianSettings ?? (_GearTacticianSettings = new GearTacticianSettings()); }
            set { _GearTacticianSettings = value; }
        }

        private SoundSettings _SoundSettings;
        [ProtoMember(14)]
        public SoundSettings SoundSettings
        {
            get { return _SoundSettings ?? (_SoundSettings = new SoundSettings()); }
            set { _SoundSettings = value; }
        }

        private GearVisectionSettings _GearVisectionSettings;
        [ProtoMember(15)]
        public GearVisectionSettings GearVisectionSettings
        {
            get { return _GearVisectionSettings ?? (_GearVisectionSettings = new GearVisectionSettings()); }
            set { _GearVisectionSettings = value; }
        }

        private GearInspectorSettings _GearInspectorSettings;
        [ProtoMember(16)]
        public GearInspectorSettings GearInspectorSettings
        {
            get { return _GearInspectorSettings ?? (_GearInspectorSettings = new GearInspectorSettings()); }
            set { _GearInspectorSettings = value; }
        }

        private GSenseSettings _GearSenseSettings;
        [ProtoMember(17)]
        public GSenseSettings GearSenseSettings
        {
            get { return _GearSenseSettings ?? (_GearSenseSettings = new GSenseSettings()); }
            set { _GearSenseSettings = value; }
        }

        private GearTaskerSettings _GearTaskerSettings;
        [ProtoMember(18)]
        public GearTaskerSettings GearTaskerSettings
        {
            get { return _GearTaskerSettings ?? (_GearTaskerSettings = new GearTaskerSettings()); }
            set { _GearTaskerSettings = value; }
        }

        /// <summary>
        /// Exposed as EnabledHudSettings but typed ModuleSettings; the ModuleSettings flags are
        /// reached through this property.
        /// </summary>
        private ModuleSettings _EnabledHudSettings;
        [ProtoMember(19)]
        public ModuleSettings EnabledHudSettings
        {
            get { return _EnabledHudSettings ?? (_EnabledHudSettings = new ModuleSettings()); }
            set { _EnabledHudSettings = value; }
        }

        /// <summary>
        /// Plain bools need no lazy getter. A missing tag deserializes as false, which is also the
        /// value in a newly built object, so both paths agree.
        /// </summary>
        private bool _EnableTextFiltering;
        [ProtoMember(20)]
        public bool EnableTextFiltering
        {
            get { return _EnableTextFiltering; }
            set { _EnableTextFiltering = value; }
        }

        private bool _EnableStatusFiltering;
        [ProtoMember(21)]
        public bool EnableStatusFiltering
        {
            get { return _EnableStatusFiltering; }
            set { _EnableStatusFiltering = value; }
        }

        private bool _EnableVtankPlayNice;
        [ProtoMember(22)]
        public bool EnableVtankPlayNice
        {
            get { return _EnableVtankPlayNice; }
            set { _EnableVtankPlayNice = value; }
        }
    }

    /// <summary>
    /// One set of search lists with a name and an Enabled flag. It is used both as the root's
    /// active SearchListHolder and as each entry of ProfileTrackingList. Enabled is false for new
    /// instances and for deserialized ones that lack tag 35.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class SearchListHolder
    {
        /// <summary>
        /// Whether duplicate entries collapse in these sets depends on the equality defined by
        /// Salvage, Mob, Trophy and ItemRule. HashSet defines no enumeration order, so the order in
        /// which entries are written is not fixed.
        /// </summary>
        private HashSet<Salvage> _SalvageHash;        
        [ProtoMember(30)]
        public HashSet<Salvage> SalvageHash
        {
            get { return _SalvageHash ?? (_SalvageHash = new HashSet<Salvage>()); }
            set { _SalvageHash = value; }
        }

        private HashSet<Mob> _MobHash;
        [ProtoMember(31)]
        public HashSet<Mob> MobHash
        {
            get { return _MobHash ?? (_MobHash = new HashSet<Mob>()); }
            set { _MobHash = value; }
        }

        private HashSet<Trophy> _TrophyHash;        
        [ProtoMember(32)]
        public HashSet<Trophy> TrophyHash
        {
            get { return _TrophyHash ?? (_TrophyHash = new HashSet<Trophy>()); }
            set { _TrophyHash = value; }
        }

        private HashSet<ItemRule> _ItemRulesHash;        
        [ProtoMember(33)]
        public HashSet<ItemRule> ItemRulesHash
        {
            get { return _ItemRulesHash ?? (_ItemRulesHash = new HashSet<ItemRule>()); }
            set { _ItemRulesHash = value; }
        }

        private string _ProfileName;
        [ProtoMember(34)]
        public string ProfileName
        {
            // Only null triggers the default. A name that was never set, was absent from the
            // stream or was assigned null reads back as "New Profile", and that value is then
            // stored. An empty string is kept as is.
            get { return _ProfileName ?? (_ProfileName = "New Profile"); }
            set { _ProfileName = value; }
        }

        private bool _Enabled;
        [ProtoMember(35)]
        public bool Enabled
        {
            get { return _Enabled; }
            set { _Enabled = value; }
        }
    }

    /// <summary>
    /// Per-character record identified by the three key strings. The string.Empty initializers and
    /// both constructors run only when code creates an instance. A deserialized instance whose
    /// stream lacks tag 48, 49 or 50 has null in that key rather than an empty string.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class CharacterSettings
    {      
        [ProtoMember(48)]
        public string ServerKey = string.Empty;

        [ProtoMember(49)]
        public string AccountKey = string.Empty;

        [ProtoMember(50)]
        public string CharacterKey = string.Empty;

        public CharacterSettings() { }

        /// <summary>
        /// Sets only CharacterKey. ServerKey and AccountKey keep their empty initial values until
        /// assigned, and the collection properties are still created lazily on first read.
        /// </summary>
        public CharacterSettings(string charkey)
        {
            CharacterKey = charkey;
        }

        /// <summary>
        /// Per-character TaskStatus sets, kept apart from the shared KillTask and CollectTask
        /// definitions in GearTaskerSettings.
        /// </summary>
        private HashSet<TaskStatus> _KillTaskStatus;
        [ProtoMember(52)]
        public HashSet<TaskStatus> KillTaskStatus
        {
            get { return _KillTaskStatus ?? (_KillTaskStatus = new HashSet<TaskStatus>()); }
            set { _KillTaskStatus = value; }
        }

        private HashSet<TaskStatus> _CollectTaskStatus;
        [ProtoMember(53)]
        public HashSet<TaskStatus> CollectTaskStatus
        {
            get { return _CollectTaskStatus ?? (_CollectTaskStatus = new HashSet<TaskStatus>()); }
            set { _CollectTaskStatus = value; }
        }

        /// <summary>
        /// Repeated fields keep their order, so list positions survive a save and load.
        /// </summary>
        private List<ValetSuit> _ValetSuitList;
        [ProtoMember(54)]
        public List<ValetSuit> ValetSuitList
        {
            get { return _ValetSuitList ?? (_ValetSuitList = new List<ValetSuit>()); }
            set { _ValetSuitList = value; }
        }

        /// <summary>
        /// An empty int list writes nothing to the stream. It reads back as an empty list through
        /// the lazy getter, never as null.
        /// </summary>
        private List<int> _ValetSlotsList;
        [ProtoMember(55)]
        public List<int> ValetSlotsList
        {
            get { return _ValetSlotsList ?? (_ValetSlotsList = new List<int>()); }
            set { _ValetSlotsList = value; }
        }

        private PortalGearSettings _PortalGearSettings;
        [ProtoMember(56)]
        public PortalGearSettings PortalGearSettings
        {
            get { return _PortalGearSettings ?? (_PortalGearSettings = new PortalGearSettings()); }
            set { _PortalGearSettings = value; }
        }

        /// <summary>
        /// Tags 57 and 58 hold two independent lists. Their names match
        /// ModuleSettings.bquickSlotsvEnabled and bquickSlotshEnabled, but nothing in these
        /// contracts links the flags to the lists.
        /// </summary>
        private List<int> _vQuickSlotItems;
        [ProtoMember(57)]
        public List<int> vQuickSlotItems
        {
            get { return _vQuickSlotItems ?? (_vQuickSlotItems = new List<int>()); }
            set { _vQuickSlotItems = value; }
        }

        private List<int> _hQuickSlotItems;
        [ProtoMember(58)]
        public List<int> hQuickSlotItems
        {
            get { return _hQuickSlotItems ?? (_hQuickSlotItems = new List<int>()); }
            set { _hQuickSlotItems = value; }
        }



    }

    /// <summary>
    /// Window sizes with non-zero starting values. Because of SkipConstructor, those values apply
    /// only to instances built in code, such as the one the lazy getter in GenSettings creates. A
    /// deserialized object that lacks a tag has 0 in that field instead: with tag 100 absent,
    /// ButlerHudWidth reads 0, not 300.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class GearWindowSettings
    {
        [ProtoMember(100)]
        public int ButlerHudWidth = 300;

        [ProtoMember(101)]
        public int ButlerHudHeight = 500;

        [ProtoMember(102)]
        public int TaskHudHeight = 125;

        [ProtoMember(103)]
        public int TaskHudWidth = 300;

        [ProtoMember(104)]
        public int ItemHudWidth = 300;

        [ProtoMember(105)]
        public int ItemHudHeight = 220;

        [ProtoMember(106)]
        public int CombatHudWidth = 305;

        [ProtoMember(107)]
        public int CombatHudHeight = 220;

        [ProtoMember(108)]
        public int CorpseHudWidth = 300;

        [ProtoMember(109)]
        public int CorpseHudHeight = 220;

        [ProtoMember(110)]
        public int LandscapeHudWidth = 300;

        [ProtoMember(111)]
        public int LandscapeHudHeight = 220;

        [ProtoMember(112)]
        public int HudWidth = 300;

        [ProtoMember(113)]
        public int HudHeight = 125;

        [ProtoMember(114)]
        public int ArmorHudWidth = 988;

        [ProtoMember(115)]
        public int ArmorHudHeight = 575;

        [ProtoMember(116)]
        public int InventoryHudWidth = 580;

        [ProtoMember(117)]
        public int InventoryHudHeight = 550;

        [ProtoMember(118)]
        public int TextSenseHudWidth = 300;

        /// <summary>
        /// Tag 119 is unused in this message; the height sits at 120. A new field must avoid every
        /// number already in use here.
        /// </summary>
        [ProtoMember(120)]
        public int TextSenseHudHeight = 220;

    }

    /// <summary>
    /// All-bool contract. Each field is false both when built in code and when its tag is absent,
    /// so the explicit false initializers add nothing. Tags run from 125 to 134 and then from 140
    /// to 146.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class ModuleSettings
    {
        [ProtoMember(125)]
        public bool bquickSlotsvEnabled = false;

        [ProtoMember(126)]
        public bool bquickSlotshEnabled = false;

        [ProtoMember(127)]
        public bool bGearVisection;

        [ProtoMember(128)]
        public bool bGearInspectorEnabled;

        [ProtoMember(129)]
        public bool bGearButlerEnabled;

        [ProtoMember(130)]
        public bool bGearTacticianEnabled;

        [ProtoMember(131)]
        public bool bPortalGearEnabled;

        [ProtoMember(132)]
        public bool bGearTaskerEnabled;

        [ProtoMember(133)]
        public bool bGearSenseHudEnabled;

        [ProtoMember(134)]
        public bool bWormGearEnabled;

        [ProtoMember(140)]
        public bool bArmorHudEnabled;

        [ProtoMember(141)]
        public bool binventoryHudEnabled;

        [ProtoMember(142)]
        public bool btoonStatsEnabled;

        [ProtoMember(143)]
        public bool binventoryEnabled;

        [ProtoMember(144)]
        public bool binventoryBurdenEnabled;

        [ProtoMember(145)]
        public bool binventoryCompleteEnabled;

        [ProtoMember(146)]
        public bool binventoryWaitingEnabled;
    }

    /// <summary>
    /// AutoCloseWhenLooted carries tag 217 but is declared before tags 213-216. protobuf-net
    /// matches fields by tag, not by declaration order, so this placement does not affect stored
    /// data. The private backing fields at the end are untagged, so UseProtoMembersOnly keeps them
    /// out of the stream; the data goes through the tagged properties.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class FoundrySettings
    {
        [ProtoMember(200)]
        public bool FoundyEnabled = false;

        [ProtoMember(201)]
        public bool AutoStack;

        [ProtoMember(202)]
        public bool AutoCram;

        [ProtoMember(203)]
        public bool AutoMoveToPack;

        [ProtoMember(204)]
        public bool AutoReadScrolls;

        [ProtoMember(205)]
        public bool AutoDessicateJunkLootAetheria;

        [ProtoMember(206)]
        public bool AutoRevealAetheria;

        [ProtoMember(207)]
        public bool AutoDrainMana;

        [ProtoMember(208)]
        public bool AutoCraftCombine;

        [ProtoMember(209)]
        public bool AutoCraftCarve;

        [ProtoMember(210)]
        public bool AutoRingKeys;

        [ProtoMember(211)]
        public bool AutoSalvage;

        [ProtoMember(212)]
        public bool AutoSalvageCombine;

        [ProtoMember(217)]
        public bool AutoCloseWhenLooted;

        [ProtoMember(213)]
        public List<string> CraftingCombineList
        {
            get { return _CraftingCombineList ?? (_CraftingCombineList = new List<string>()); }
            set { _CraftingCombineList = value; }
        }

        [ProtoMember(214)]
        public List<string> CraftingCarveList
        {
            get { return _CraftingCarveList ?? (_CraftingCarveList = new List<string>()); }
            set { _CraftingCarveList = value; }
        }

        /// <summary>
        /// Each KeyRingMatch pairs one key name with one ring name. Each ChestKeyMatch maps one
        /// chest name to a list of key names.
        /// </summary>
        [ProtoMember(215)]
        public List<KeyRingMatch> KeyRingMatchList
        {
            get { return _KeyRingMatchList ?? (_KeyRingMatchList = new List<KeyRingMatch>()); }
            set { _KeyRingMatchList = value; }
        }

        [ProtoMember(216)]
        public List<ChestKeyMatch> ChestKeyMatchList
        {
            get { return _ChestKeyMatchList ?? (_ChestKeyMatchList = new List<ChestKeyMatch>()); }
            set { _ChestKeyMatchList = value; }
        }

        private List<string> _CraftingCombineList;
        private List<string> _CraftingCarveList;
        private List<KeyRingMatch> _KeyRingMatchList;
        private List<ChestKeyMatch> _ChestKeyMatchList;
    }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class KeyRingMatch
    {
        /// <summary>
        /// Both names start empty when built in code. They are null after deserializing an entry
        /// that left them out.
        /// </summary>
        [ProtoMember(220)]
        public string KeyName = string.Empty;

        [ProtoMember(221)]
        public string RingName = string.Empty;
    }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class ChestKeyMatch
    {
        /// <summary>
        /// Like the KeyRingMatch names, ChestName is null rather than empty when tag 230 is missing
        /// from the stream; KeyNames is never null because of its lazy getter.
        /// </summary>
        [ProtoMember(230)]
        public string ChestName = string.Empty;

        [ProtoMember(231)]
        public List<string> KeyNames
        {
            get { return _KeyNames ?? (_KeyNames = new List<string>()); }
            set { _KeyNames = value; }
        }
        private List<string> _KeyNames;
    }

    /// <summary>
    /// Each int here is 0 both when built and when its tag is missing. The three Landscape fields
    /// have no initializer, which gives the same 0.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class SoundSettings
    {
        [ProtoMember(250)]
        public bool MuteSounds = false;

        [ProtoMember(251)]
        public int LandscapeTrophies;

        [ProtoMember(252)]
        public int LandscapeMobs;

        [ProtoMember(253)]
        public int LandscapePlayers;

        [ProtoMember(254)]
        public int CorpseRare = 0;

        [ProtoMember(255)]
        public int CorpseSelfKill = 0;

        [ProtoMember(256)]
        public int CorpseFellowKill = 0;

        [ProtoMember(257)]
        public int DeadMe = 0;

        [ProtoMember(258)]
        public int DeadPermitted = 0;

        [ProtoMember(259)]
        public int CorpseTrophy = 0;

        [ProtoMember(260)]
        public int CorpseRule = 0;

        [ProtoMember(261)]
        public int CorpseSalvage = 0;
    }

    /// <summary>
    /// Flags whose names end in Rendered sit next to the ModuleSettings enable flags but are stored
    /// in a separate message. All of them default to false.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class RemoteGearSettings
    {
        [ProtoMember(300)]
        public bool GearTacticianRendered = false;

        [ProtoMember(301)]
        public bool GearSenseRendered = false;

        [ProtoMember(302)]
        public bool GearVisectionRendered = false;

        [ProtoMember(303)]
        public bool GearTaskerRendered = false;

        [ProtoMember(304)]
        public bool GearButlerRendered = false;

        [ProtoMember(305)]
        public bool GearInspectorRendered = false;

        [ProtoMember(306)]
        public bool GearPortalRendered = false;

        [ProtoMember(307)]
        public bool hSwitchGearEnabled;

        [ProtoMember(308)]
        public bool vSwitchGearEnabled;

        [ProtoMember(309)]
        public bool GearInventoryRendered;

        [ProtoMember(310)]
        public bool GearArmorRendered;

        [ProtoMember(311)]
        public bool WormGearRendered;

        [ProtoMember(312)] public bool WorkersHudRendered;
    }

    /// <summary>
    /// Tags 335 and 336 are unused; RenderCurrentTargetDebuffView is stored at 337.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class GearTacticianSettings
    {
        [ProtoMember(330)]
        public bool bCombatHudTrackLifeDebuffs = false;

        [ProtoMember(331)]
        public bool bCombatHudTrackCreatureDebuffs = false;

        [ProtoMember(332)]
        public bool bCombatHudTrackItemDebuffs = false;

        [ProtoMember(333)]
        public bool bCombatHudTrackVoidDebuffs = false;

        [ProtoMember(334)]
        public bool bShowAll = false;

        [ProtoMember(337)]
        public bool RenderCurrentTargetDebuffView;
    }

    /// <summary>
    /// The bool flags and DeadMeList share one message, so saving these settings also saves the
    /// MyCorpses entries held in the list, in list order.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class GearVisectionSettings
    {
        [ProtoMember(350)]
        public bool bAllCorpses;

        [ProtoMember(351)]
        public bool bKillsBySelf;

        [ProtoMember(352)]
        public bool bKillsByFellows;

        [ProtoMember(353)]
        public bool bDeadMes;

        [ProtoMember(354)]
        public bool Permitteds;

        [ProtoMember(355)]
        public bool RenderMini;

        [ProtoMember(356)]
        public List<MyCorpses> DeadMeList
        {
            get { return _DeadMeList ?? (_DeadMeList = new List<MyCorpses>()); }
            set { _DeadMeList = value; }
        }
        private List<MyCorpses> _DeadMeList;

    }

    /// <summary>
    /// Plain record with no initializers. GUID and IconID are 0, and Name and Coordinates are null
    /// until set, in both new and deserialized instances. Coordinates is kept as a string and is
    /// not parsed here.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class MyCorpses
    {
        [ProtoMember(375)]
        public int GUID;
        [ProtoMember(376)]
        public string Name;
        [ProtoMember(377)]
        public string Coordinates;
        [ProtoMember(378)]
        public int IconID;
    }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class GearInspectorSettings
    {
        [ProtoMember(400)]
        public bool IdentifySalvage = false;

        [ProtoMember(401)]
        public bool CheckForL7Scrolls = false;

        [ProtoMember(402)]
        public bool SalvageHighValue = false;

        [ProtoMember(403)]
        public bool RenderMini = false;

        [ProtoMember(404)]
        public bool GSStrings;

        [ProtoMember(405)]
        public bool AlincoStrings;

        /// <summary>
        /// LootByValue and LootByMana default to 0. Nothing here limits their range, so negative
        /// values are stored and loaded as they are.
        /// </summary>
        [ProtoMember(406)]
        public int LootByValue;

        [ProtoMember(407)]
        public int LootByMana;
    }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class GSenseSettings
    {
        [ProtoMember(425)]
        public bool bShowAllMobs = false;

        [ProtoMember(426)]
        public bool bShowSelectedMobs = false;

        [ProtoMember(427)]
        public bool bShowAllPlayers = false;

        [ProtoMember(428)]
        public bool bShowAllegancePlayers = false;

        [ProtoMember(429)]
        public bool bShowFellowPlayers = false;

        [ProtoMember(430)]
        public bool bShowTrophies = false;

        [ProtoMember(431)]
        public bool bShowLifeStones = false;

        [ProtoMember(432)]
        public bool bShowAllPortals = false;

        [ProtoMember(433)]
        public bool bShowAllNPCs = false;

        [ProtoMember(434)]
        public bool bRenderMini = false;

        /// <summary>
        /// The value 100 applies only to instances built in code. A deserialized object without tag
        /// 435 reads 0.
        /// </summary>
        [ProtoMember(435)]
        public int LandscapeForgetDistance = 100;
    }

    /// <summary>
    /// Holds the master KillTask and CollectTask sets that sit under GenSettings, while each
    /// CharacterSettings keeps its own TaskStatus sets. KillTask overrides neither Equals nor
    /// GetHashCode, so MasterKillTaskHash compares by reference, and two tasks with the same
    /// KillTaskId can both be present.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class GearTaskerSettings
    {
        [ProtoMember(452)]
        public bool RenderMini;

        [ProtoMember(453)]
        public bool SquelchTaskReporting;

        [ProtoMember(454)]
        public HashSet<KillTask> MasterKillTaskHash
        {
            get { return _MasterKillTaskHash ?? (_MasterKillTaskHash = new HashSet<KillTask>()); }
            set { _MasterKillTaskHash = value; }
        }

        [ProtoMember(455)]
        public HashSet<CollectTask> MasterCollectTaskHash
        {
            get { return _MasterCollectTaskHash ?? (_MasterCollectTaskHash = new HashSet<CollectTask>()); }
            set { _MasterCollectTaskHash = value; }
        }

        private HashSet<KillTask> _MasterKillTaskHash;
        private HashSet<CollectTask> _MasterCollectTaskHash;
    }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class KillTask
    {
        /// <summary>
        /// Starts at -1 in tasks built in code. Since -1 differs from the zero default it is
        /// written, so it survives a round trip. A stream without tag 475 yields 0, not -1.
        /// </summary>
        [ProtoMember(475)]
        public int KillTaskId = -1;

        [ProtoMember(476)]
        public string TaskName = string.Empty;

        /// <summary>
        /// MobNames and NPCNames keep insertion order through serialization and are never null
        /// because of their lazy getters.
        /// </summary>
        [ProtoMember(477)]
        public List<string> MobNames
        {
            get { return _MobNames ?? (_MobNames = new List<string>()); }
            set { _MobNames = value; }
        }
        private List<string> _MobNames;

        [ProtoMember(478)]
        public List<string> NPCNames
        {
            get { return _NPCNames ?? (_NPCNames = new List<string>()); }
            set { _NPCNames = value; }
        }
        private List<string> _NPCNames;

        /// <summary>
        /// These NPC strings are empty when built in code but null after deserializing a task that
        /// left them out.
        /// </summary>
        [ProtoMember(479)]
        public string NPCInfo = string.Empty;

        [ProtoMember(480)]
        public string NPCCoords = string.Empty;

        [ProtoMember(481)]
        public string NPCYellowFlagText = string.Empty;

        [ProtoMember(482)]
        public string NPCYellowCompleteText = string.Empty;

        /// <summary>
        /// Tag 583 stands apart from the 475-482 run. The number only has to be unique within
        /// KillTask, and changing it would leave saved counts unread under this field.
        /// </summary>
        [ProtoMember(583)]
        public int CompleteCount = 0;
    }
}
