using System;
using System.IO;
using System.Xml.Serialization;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// The sensor's CRC-16/CCITT: polynomial 0x1021, most significant bit first, no final XOR.
    /// </summary>
    public static class Crc16
    {
        public static ushort Compute(byte[] data, ushort seed)
        {
            ushort crc = seed;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }

    /// <summary>
    /// Reads and writes settings files with XmlSerializer.
    /// </summary>
    public static class mConfig
    {
        /// <summary>
        /// A file that cannot be read throws when isThrow is true; otherwise it is logged and yields
        /// null.
        /// </summary>
        public static T XmlRead<T>(string path, bool isThrow)
        {
            try
            {
                using (var reader = new StreamReader(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                if (isThrow)
                {
                    throw;
                }
                Log.Error(ex);
            }
            return default(T);
        }

        /// <summary>
        /// Null namespaces leave the serializer's defaults.
        /// </summary>
        public static void XmlWrite(string path, object value, XmlSerializerNamespaces namespaces)
        {
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
            }
        }
    }
}
