/*
 * Writes one object to a file, or reads it back, with BinaryFormatter; each file holds a single
 * object.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace PrineVia.CommonTool
{
    /// <summary>
    /// Binary file serialization; errors go to the caller.
    /// </summary>
    public static class StreamOp
    {
        public static void Serialize<T>(string filePath, T obj)
        {
            // FileMode.Create replaces an existing file, and the folder must already exist.
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                new BinaryFormatter().Serialize(fs, obj);
            }
        }

        public static T Deserialize<T>(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // The cast throws if the file holds another type.
                return (T)new BinaryFormatter().Deserialize(fs);
            }
        }
    }
}
