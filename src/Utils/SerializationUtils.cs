/*
 * Reads and writes objects as XML with XmlSerializer, from files or strings. Every load goes
 * through CreateSafeXmlReader. A missing file, or a null or empty string, gives either null
 * (default for the generic forms) or a new instance made with the parameterless constructor, as
 * createAnInstanceIfNotExists chooses. Saving to a file goes through SaveObjectToString, so files
 * hold the same text that the string methods produce and read back.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Daldevel.Utils
{
	public static class SerializationUtils
	{
		/// <summary>
		/// With DTD processing prohibited, input that contains a DOCTYPE declaration makes reading
		/// throw an XmlException instead of being parsed, and the null resolver keeps external
		/// resources from being resolved.
		/// </summary>
		private static XmlReader CreateSafeXmlReader(Stream stream)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;

			return XmlReader.Create(stream, settings);
		}

		public static object LoadObjectFromFile(string fileName, Type type)
		{
			return LoadObjectFromFile(fileName, type, false);
		}

		public static T LoadObjectFromFile<T>(string fileName)
		{
			return (T) LoadObjectFromFile(fileName, typeof(T), false);
		}

		public static object LoadObjectFromFile(string fileName, Type type, bool createAnInstanceIfNotExists)
		{
			if (!File.Exists(fileName))
			{
				if (createAnInstanceIfNotExists)
				{
					object instance = Activator.CreateInstance(type);
					return instance;
				}

				return null;
			}

			// A file that exists but does not hold XML for this type makes Deserialize throw an
			// InvalidOperationException.
			XmlSerializer xmlSerializer = new XmlSerializer(type);

			using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			using (XmlReader xmlReader = CreateSafeXmlReader(fileStream))
			{
				object returnValue = xmlSerializer.Deserialize(xmlReader);
				return returnValue;
			}
		}

		public static T LoadObjectFromFile<T>(string fileName, bool createAnInstanceIfNotExists) where T : new()
		{
			if (!File.Exists(fileName))
			{
				if (createAnInstanceIfNotExists)
				{
					T instance = (T)Activator.CreateInstance(typeof(T));
					return instance;
				}

				return default(T);
			}


			XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

			using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			using (XmlReader xmlReader = CreateSafeXmlReader(fileStream))
			{
#pragma warning disable 618
				return (T) xmlSerializer.Deserialize(xmlReader);
#pragma warning restore 618
			}
		}

		public static object LoadObjectFromString(string str, Type type, bool createAnInstanceIfNotExists)
		{
			if (string.IsNullOrEmpty(str))
			{
				if (createAnInstanceIfNotExists)
				{
					object instance = Activator.CreateInstance(type);
					return instance;
				}

				return null;
			}

			XmlSerializer xmlSerializer = new XmlSerializer(type);

			// The string is turned back into UTF-8 bytes, which matches the BOM-free text that
			// SaveObjectToString returns, so that output round-trips.
			using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(str)))
			using (XmlReader xmlReader = CreateSafeXmlReader(memoryStream))
			{
				object returnValue = xmlSerializer.Deserialize(xmlReader);
				return returnValue;
			}
		}

		public static T LoadObjectFromString<T>(string str, bool createAnInstanceIfNotExists) where T : new()
		{
			if (string.IsNullOrEmpty(str))
			{
				if (createAnInstanceIfNotExists)
				{
					T instance = (T)Activator.CreateInstance(typeof(T));
					return instance;
				}

				return default(T);
			}

			XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

			using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(str)))
			using (XmlReader xmlReader = CreateSafeXmlReader(memoryStream))
			{
#pragma warning disable 618
				return (T)xmlSerializer.Deserialize(xmlReader);
#pragma warning restore 618
			}
		}

		public static void SaveObjectToFile(string fileName, object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			if (string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentNullException("fileName");
			}

			string str = SaveObjectToString(value);

			if (string.IsNullOrEmpty(str))
			{
				return;
			}

			// value must be non-null and fileName non-empty. The text is written as UTF-8 and
			// replaces any existing file.
			File.WriteAllText(fileName, str, Encoding.UTF8);
		}

		public static string SaveObjectToString(object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			XmlSerializer xmlSerializer = new XmlSerializer(value.GetType());

			XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
			// Mapping the empty prefix to the empty namespace stops the serializer from adding its
			// default xsi and xsd namespace declarations to the root element.
			namespaces.Add(string.Empty, string.Empty);

			using (MemoryStream memoryStream = new MemoryStream())
			{
				xmlSerializer.Serialize(memoryStream, value, namespaces);
				// A UTF-8 BOM at the front of the bytes is dropped, so the string starts with the
				// XML declaration.
				return Encoding.UTF8.GetString(memoryStream.ToArray()).TrimStart('\uFEFF');
			}
		}
	}
}
