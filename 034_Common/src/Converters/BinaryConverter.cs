/*
 * Implements IConverter with the .NET BinaryFormatter. Serialize writes an object graph into a
 * MemoryStream and returns its bytes, and Deserialize rebuilds the graph from such bytes.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Common.Converters
{
    public class BinaryConverter: IConverter
    {
        public byte[] Serialize(object obj)
        {
            using(var memStream = new MemoryStream())
            {
                var bf = new BinaryFormatter();
                bf.Serialize(memStream, obj);
                // ToArray copies the written bytes out, so the result stays valid after the stream
                // is disposed.
                return memStream.ToArray();                
            }
        }

        public object Deserialize(byte[] data)
        {
            using(var memStream = new MemoryStream(data))
            {
                var bf = new BinaryFormatter();
                return bf.Deserialize(memStream);                
            }
        }
    }
}
