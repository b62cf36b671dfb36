/*
 * Reads and writes registry values under a key the caller supplies. GetValue opens the subkey
 * read-only, returns the raw value, closes the subkey and turns any failure into null. The typed
 * getters then cast that result, giving null when the stored type differs. SetValue creates the
 * subkey if needed, reopens it writable and writes with an explicit value kind, which each typed
 * setter fixes. GetRegistryValue instead opens a hive on the local machine (an empty machine name)
 * and converts the value only when its stored kind matches the requested one.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Daldevel.Utils
{
    public static class RegistryUtils
    {
        public static byte[] GetBytesValue(RegistryKey registryKey, string subKey, string name)
        {
            byte[] bytes = GetValue(registryKey, subKey, name) as byte[];
            return bytes;
        }

        public static int? GetIntegerValue(RegistryKey registryKey, string subKey, string name)
        {
            object val = GetValue(registryKey, subKey, name);

            // A DWord comes back as a boxed int, so DWord values succeed. A QWord comes back as a
            // long and gives null, as does a string of digits.
            if (val is int)
            {
                return (int)val;
            }

            return null;
        }

        public static bool GetRegistryValue<T>(RegistryHive hive, string key, string value, RegistryValueKind kind, out T data)
        {
            bool output = false;
            // data stays default(T) whenever the method returns false.
            data = default(T);

            using (RegistryKey remoteKey = RegistryKey.OpenRemoteBaseKey(hive, String.Empty))
            {
                using (RegistryKey parentKey = remoteKey.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree))
				{
                    if (parentKey != null)
					{
						try
						{
							RegistryValueKind valueKind = parentKey.GetValueKind(value);

							// A kind mismatch, such as asking for DWord when the value is a
							// String, returns false without reading the value.
							if (valueKind == kind)
							{
								object valueObject = parentKey.GetValue(value, null);

								if (valueObject != null)
								{
									// Conversion uses the invariant culture, so a DWord 10
									// requested as string yields "10" whatever the regional
									// settings.
									data = (T)Convert.ChangeType(valueObject, typeof (T), CultureInfo.InvariantCulture);
									output = true;
								}
							}
						}
                        catch (System.IO.IOException)
                        {
                            // IOException "Cannot create a file when that file already exists."
                        }
					}
				}
            }

            return output;
        }

        public static string GetStringValue(RegistryKey registryKey, string subKey, string name)
        {
            return GetValue(registryKey, subKey, name) as string;
        }

        public static object GetValue(RegistryKey registryKey, string subKey, string name)
        {
            if (registryKey == null)
            {
                return null;
            }

            RegistryKey regKeyResult = null;

            try
            {
                // OpenSubKey with only a name opens the subkey read-only.
                regKeyResult = registryKey.OpenSubKey(subKey);

                if (regKeyResult == null)
                {
                    return null;
                }

                return regKeyResult.GetValue(name);
            }
            catch
            {
                // Permission errors and bad arguments, such as a null subKey, collapse into null,
                // just like a missing value.
                return null;
            }
            finally
            {
                // The finally block runs on every path, including the early return, and the value
                // has already been read before the subkey closes.
                if (regKeyResult != null)
                {
                    regKeyResult.Close();
                }
            }
        }

        public static void SetBinaryValue(RegistryKey registryKey, string subKey, string name, byte[] value)
        {
            SetValue(registryKey, subKey, name, value, RegistryValueKind.Binary);
        }

        public static void SetIntegerValue(RegistryKey registryKey, string subKey, string name, int value)
        {
            SetValue(registryKey, subKey, name, value, RegistryValueKind.DWord);
        }

        public static void SetStringValue(RegistryKey registryKey, string subKey, string name, string value)
        {
            SetValue(registryKey, subKey, name, value, RegistryValueKind.String);
        }

        public static void SetValue(RegistryKey registryKey, string subKey, string name, object value, RegistryValueKind registryValueKind)
        {
            if (registryKey == null)
            {
                // Unlike GetValue, this method treats a null key as an error rather than returning
                // a null result.
                throw new ArgumentNullException("registryKey");
            }

            RegistryKey regKeyResult = null;

            try
            {
                // CreateSubKey opens the key if it already exists, so this step only ensures the
                // path exists. Its handle is closed at once and the key is reopened writable
                // below.
                regKeyResult = registryKey.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (regKeyResult != null)
                {
                    regKeyResult.Close();
                }

                regKeyResult = registryKey.OpenSubKey(subKey, true);

                if (regKeyResult == null)
                {
                    return;
                }

                // Passing the kind explicitly fixes the stored format. For example,
                // SetIntegerValue stores 5 as a 4-byte DWord.
                regKeyResult.SetValue(name, value, registryValueKind);
            }
            finally
            {
                if (regKeyResult != null)
                {
                    regKeyResult.Close();
                }
            }
        }
    }
}
