using System.IO;
using ProtoBuf;

namespace ZallaDor.Base
{
    public static class ProtoSingletonHelper
    {
        /// <summary>
        /// Reads one T from its Protocol Buffers bytes.
        /// </summary>
        public static T ProtoSerializer<T>(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return Serializer.Deserialize<T>(ms);
            }
        }

        /// <summary>
        /// Writes one T to a file, replacing what it held.
        /// </summary>
        public static void ProtoSerializer<T>(T item, string file)
        {
            using (FileStream fs = File.Create(file))
            {
                Serializer.Serialize(fs, item);
            }
        }
    }
}
