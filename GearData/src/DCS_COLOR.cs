/*
 * Holds one color entry as four protobuf fields under tags 7000 to 7003, with an empty constructor
 * and one that sets every field.
 */
using ProtoBuf;

namespace GearData
{
    /// <summary>
    /// SkipConstructor makes protobuf-net run no constructor or field initializer when reading, so
    /// a stream without tag 7003 leaves ColorName null rather than empty.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class DCS_COLOR
    {
        [ProtoMember(7000)]
        public int ACColor;

        [ProtoMember(7001)]
        public int RGBColor;

        [ProtoMember(7002)]
        public int ColorHue;

        [ProtoMember(7003)]
        public string ColorName = string.Empty;

        public DCS_COLOR() { }

        public DCS_COLOR(int accolor, int rgbcolor, int colorhue, string name)
        {
            ACColor = accolor;
            RGBColor = rgbcolor;
            ColorHue = colorhue;
            ColorName = name;
        }
    }
}
