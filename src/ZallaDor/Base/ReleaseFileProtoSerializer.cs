using System.Collections.Generic;

namespace ZallaDor.Base
{
    public static class ReleaseFileProtoSerializer
    {
        /// <summary>
        /// Reads a release's file list (tempfile.bin, saved as inst.bin).
        /// </summary>
        public static List<ReleaseFileList> DeserializeReleaseFileList(byte[] data)
        {
            return ProtoSingletonHelper.ProtoSerializer<List<ReleaseFileList>>(data);
        }
    }
}
