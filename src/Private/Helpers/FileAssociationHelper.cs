/*
 * Registers and unregisters a file type under HKEY_CLASSES_ROOT. Create first deletes any existing
 * keys through Remove. It then points the extension key at ProperName (with an optional Content
 * Type) and gives the ProperName key FullName as its default value. It also adds an optional
 * DefaultIcon and one Shell\Caption\Command subkey per verb. Any failure while writing is raised
 * as a SecurityException, which replaces the original error.
 */
using System;
using System.Security;
using Microsoft.Win32;


namespace Daldevel.Private.Helpers
{
    public static class FileAssociationHelper
    {
        #region Methods

        /// <summary>
        /// An empty Extension or ProperName throws ArgumentException. A null passes that check, and
        /// Remove then throws ArgumentNullException. Example: ".abc" and "AbcFile" set .abc's
        /// default value to "AbcFile" and AbcFile's default value to FullName.
        /// </summary>
        public static void Create(string Extension, string ProperName, string ContentType, string FullName, string IconPath, short IconIndex, FileAssociationCommand[] aFileAssociationCommands)
        {
            if (Extension == "" || ProperName == "")
                throw new ArgumentException();
            // Deleting both trees first stops verbs or an icon from an earlier registration from
            // surviving. The result is not checked, so a missing key does not stop creation.
            Remove(Extension, ProperName);

            try
            {
                using (RegistryKey extensionKey = Registry.ClassesRoot.CreateSubKey(Extension))
                {
                    if(extensionKey != null)
                    {
                        extensionKey.SetValue("", ProperName);
                        if(!string.IsNullOrEmpty(ContentType))
                        {
                            extensionKey.SetValue("Content Type", ContentType);
                        }
                    }
                }
                using (RegistryKey nameKey = Registry.ClassesRoot.CreateSubKey(ProperName))
                {
                    if(nameKey != null)
                    {
                        nameKey.SetValue("", FullName);
                    }
                }
                if(!string.IsNullOrEmpty(IconPath))
                {
                    using (RegistryKey iconKey = Registry.ClassesRoot.CreateSubKey(ProperName + @"\DefaultIcon"))
                    {
                        if(iconKey != null)
                        {
                            // An index of 0 stores only the path. Otherwise the value is
                            // "path,index", such as "app.exe,2".
                            if (IconIndex != 0)
                            {
                                iconKey.SetValue("", "" + IconPath + "," + IconIndex);
                            }
                            else
                            {
                                iconKey.SetValue("", IconPath);
                            }
                        }
                    }
                }

                if(aFileAssociationCommands != null)
                {
                    if (aFileAssociationCommands.Length > 0)
                    {
                        for (int i = 0; i < aFileAssociationCommands.Length; i++)
                        {
                            // Caption is used as the key name as it stands, and the Command
                            // subkey's default value holds the command line.
                            using (RegistryKey shell = Registry.ClassesRoot.CreateSubKey(ProperName + "\\Shell\\" + aFileAssociationCommands[i].Caption))
                            {
                                if (shell != null)
                                {
                                    using (RegistryKey key = shell.CreateSubKey("Command"))
                                    {
                                        if (key != null)
                                        {
                                            key.SetValue("", aFileAssociationCommands[i].Command);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // The argument checks and Remove run before the try, so their exceptions pass
                // through unchanged.
                throw new SecurityException();
            }
        }

        /// <summary>
        /// DeleteSubKeyTree throws when a key does not exist, and that is reported as false. If the
        /// extension key is deleted but ProperName is missing, false is returned with the extension
        /// already gone.
        /// </summary>
        public static bool Remove(string Extension, string ProperName)
        {
            if (Extension == null || ProperName == null)
                throw new ArgumentNullException();
            if (Extension == "" || ProperName == "")
                throw new ArgumentException();

            try
            {
                Registry.ClassesRoot.DeleteSubKeyTree(Extension);
                Registry.ClassesRoot.DeleteSubKeyTree(ProperName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Sub Classes

        /// <summary>
        /// Pairs a shell verb's key name with the command line stored under it.
        /// </summary>
        public class FileAssociationCommand
        {
            #region Constructors

            public FileAssociationCommand(string aCaption, string aCommand)
            {
                Caption = aCaption;
                Command = aCommand;
            }

            #endregion

            #region Public Properties

            public string Caption { get; set; }

            public string Command { get; set; }

            #endregion
        }

        #endregion
    }
}
