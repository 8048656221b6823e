using ProtoBuf;

namespace ZallaDor.Base
{
    /// <summary>
    /// What is installed (sgin.bin): the current folder and the two kept for roll back, with their versions.
    /// </summary>
    [ProtoContract]
    public class InstallInfoProto
    {
        [ProtoMember(1)]
        public string CurrentPath { get; set; }

        [ProtoMember(2)]
        public string CurrentPathVersion { get; set; }

        [ProtoMember(3)]
        public string LastKnownGood { get; set; }

        [ProtoMember(4)]
        public string LastKnownGoodVersion { get; set; }

        [ProtoMember(5)]
        public string PreviousGood { get; set; }

        [ProtoMember(6)]
        public string PreviousGoodVersion { get; set; }
    }
}
