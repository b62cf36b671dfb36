/*
 * Saves objects with BinaryFormatter to byte arrays or files, and reads them back from bytes,
 * files or Base64 text. Every load method follows one rule when there is nothing to read (null or
 * empty input, or a missing file): depending on the flag, it either builds a new instance through
 * its parameterless constructor or returns null or default. Otherwise it deserializes, and the
 * generic overloads cast the result. A stored object of another type therefore throws
 * InvalidCastException in those overloads. SaveObjectToFile goes through SaveObjectToBytes, so
 * files and byte arrays hold the same format.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Daldevel.Utils
{
    public static class BinarySerializationUtils
    {
        public static T LoadObjectFromBytes<T>(byte[] bytes, bool createAnInstanceIfNotExists) where T : new()
        {
            if (bytes == null || bytes.Length == 0)
            {
                if (createAnInstanceIfNotExists)
                {
                    return (T)Activator.CreateInstance(typeof(T));
                }
                else
                {
                    // default(T) is null for reference types and zero-filled for value types.
                    return default(T);
                }
            }

            BinaryFormatter formatter = new BinaryFormatter();

            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (T)formatter.Deserialize(stream);
            }
        }

        public static object LoadObjectFromFile(string fileName, Type type)
        {
            // A missing file gives null here, because no instance is created.
            return LoadObjectFromFile(fileName, type, false);
        }

        public static T LoadObjectFromFile<T>(string fileName)
        {
            // A missing file yields null, which casts fine to a reference type but throws
            // NullReferenceException when unboxed to a value-type T.
            return (T)LoadObjectFromFile(fileName, typeof(T), false);
        }

        public static object LoadObjectFromFile(string fileName, Type type, bool createAnInstanceIfNotExists)
        {
            if (!File.Exists(fileName))
            {
                if (createAnInstanceIfNotExists)
                {
                    // The type needs a public parameterless constructor, since no arguments are
                    // passed.
                    return Activator.CreateInstance(type);
                }
                else
                {
                    return null;
                }
            }

            BinaryFormatter formatter = new BinaryFormatter();

            // The file is opened read-only, and the using block closes it even if deserialization
            // throws.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return formatter.Deserialize(stream);
            }
        }

        public static T LoadObjectFromFile<T>(string fileName, bool createAnInstanceIfNotExists) where T : new()
        {
            if (!File.Exists(fileName))
            {
                if (createAnInstanceIfNotExists)
                {
                    return (T)Activator.CreateInstance(typeof(T));
                }
                else
                {
                    return default(T);
                }
            }

            BinaryFormatter formatter = new BinaryFormatter();

            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return (T)formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// The string is the serialized bytes as Base64 text.
        /// </summary>
        public static object LoadObjectFromString(string str, Type type, bool createAnInstanceIfNotExists)
        {
            if (String.IsNullOrEmpty(str))
            {
                if (createAnInstanceIfNotExists)
                {
                    return Activator.CreateInstance(type);
                }
                else
                {
                    return null;
                }
            }

            BinaryFormatter formatter = new BinaryFormatter();

            // FromBase64String throws FormatException for text that is not valid Base64, and this
            // method does not catch it.
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(str)))
            {
                return formatter.Deserialize(stream);
            }
        }

        public static byte[] SaveObjectToBytes(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            BinaryFormatter formatter = new BinaryFormatter();

            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                // ToArray copies the whole buffer regardless of Position, so no rewind is needed
                // after Serialize.
                return stream.ToArray();
            }
        }

        public static void SaveObjectToFile(string fileName, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            byte[] serializedBytes = SaveObjectToBytes(value);

            // An empty byte array leaves any existing file untouched rather than truncating it.
            if (serializedBytes != null && serializedBytes.Length == 0)
            {
                return;
            }

            if (serializedBytes != null)
            {
                // WriteAllBytes creates the file or replaces its whole content.
                File.WriteAllBytes(fileName, serializedBytes);
            }
        }
    }
}
