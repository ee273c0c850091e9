// Stand-in for the AetherFilter assembly of the game's network filter, which is not available
// here. It holds only the members GearData and GearLocker call: an item record filled by its
// caller, its key/value lists and the enums they are keyed by.
using System.Collections.Generic;
using AetherEnums;
using ProtoBuf;

namespace AetherFilter
{
    /// <summary>
    /// One item as read from the game. Values(key) gives the value stored under that key in the
    /// matching list, or 0 when the list holds none.
    /// </summary>
    [ProtoContract]
    public class AetherObject
    {
        [ProtoMember(1)] public int Id;
        [ProtoMember(2)] public string Name = string.Empty;
        [ProtoMember(3)] public AObjectClass ObjectClass;
        [ProtoMember(4)] public bool HasIdData;
        [ProtoMember(5)] public int Value;
        [ProtoMember(6)] public int Icon;
        [ProtoMember(7)] public HashSet<int> Spells = new HashSet<int>();
        [ProtoMember(8)] public List<int> ActiveSpells = new List<int>();
        [ProtoMember(9)] public List<KeyBool> BoolVals = new List<KeyBool>();
        [ProtoMember(10)] public List<KeyDouble> DoubleVals = new List<KeyDouble>();
        [ProtoMember(11)] public List<KeyLong> LongVals = new List<KeyLong>();
        [ProtoMember(12)] public List<KeyString> StringVals = new List<KeyString>();

        public long Values(ALongValueKeys key)
        {
            return FindLong((int)key);
        }

        /// <summary>
        /// Quad values are kept in LongVals; their keys are numbered apart from ALongValueKeys.
        /// </summary>
        public long Values(AQuadValueKeys key)
        {
            return FindLong((int)key);
        }

        public double Values(ADoubleValueKeys key)
        {
            KeyDouble found = DoubleVals.Find(x => x.Key == (int)key);
            return found == null ? 0 : found.Val;
        }

        private long FindLong(int key)
        {
            KeyLong found = LongVals.Find(x => x.Key == key);
            return found == null ? 0 : found.Val;
        }
    }

    [ProtoContract]
    public class KeyBool
    {
        [ProtoMember(1)] public int Key;
        [ProtoMember(2)] public bool Val;
    }

    [ProtoContract]
    public class KeyDouble
    {
        [ProtoMember(1)] public int Key;
        [ProtoMember(2)] public double Val;
    }

    [ProtoContract]
    public class KeyLong
    {
        [ProtoMember(1)] public int Key;
        [ProtoMember(2)] public long Val;
    }

    [ProtoContract]
    public class KeyString
    {
        [ProtoMember(1)] public int Key;
        [ProtoMember(2)] public string Val = string.Empty;
    }
}
