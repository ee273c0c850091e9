using ProtoBuf;

namespace GearData
{
    /// <summary>
    /// Element types of the search lists (SearchListHolder), the character settings and the task
    /// settings. No code here reads a member of them, so they hold none yet.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class Salvage { }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class Mob { }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class Trophy { }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class ItemRule { }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class TaskStatus { }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class ValetSuit { }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class PortalGearSettings { }

    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class CollectTask { }
}
