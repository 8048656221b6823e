using ProtoBuf;

namespace ZallaDor.Base
{
    /// <summary>
    /// One file of a release: the zip under releases/&lt;version&gt;/ that holds it, its place in the
    /// install folder (starting with a backslash) and the SHA1 of the unzipped file.
    /// </summary>
    [ProtoContract]
    public class ReleaseFileList
    {
        [ProtoMember(1)]
        public string CDNRelativePath { get; set; }

        [ProtoMember(2)]
        public string RelativePath { get; set; }

        [ProtoMember(3)]
        public byte[] SHA1Hash { get; set; }
    }
}
