using System.Collections.Generic;
using System.IO;
using ProtoBuf;

namespace ZallaDor.Base
{
    public static class ReleaseFileProtoSerializer
    {
        /// <summary>
        /// Reads a release's file list (tempfile.bin, saved as inst.bin).
        /// </summary>
        public static List<ReleaseFileList> DeserializeReleaseFileList(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return Serializer.Deserialize<List<ReleaseFileList>>(ms);
            }
        }
    }
}
