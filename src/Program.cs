/*
 * Registers and removes Windows shell file associations under HKEY_CLASSES_ROOT for workspace
 * (.cws) and script (.cas) files. Main looks in its own directory for an executable whose name
 * starts with "caver". It then has CreateAssociation map each extension to a handler key that
 * carries a description, an optional icon and an open command that passes the clicked file as a
 * command-line option. With the "-remove" argument, RemoveAssociation deletes those keys instead.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Caver.Analyst.AssociationUtility
{
    public class Program
    {
        /// <summary>
        /// Icon file names are looked up in the executable's directory; a missing icon only skips
        /// the DefaultIcon step.
        /// </summary>
        private static string WORKSPACE_ICON = "analyst_workspace.ico";
        private static string SCRIPT_ICON = "analyst_script.ico";

        /// <summary>
        /// Handler names are the ProgID keys that the extension keys point to; RemoveAssociation
        /// matches on them exactly.
        /// </summary>
        private static string WORKSPACE_HANDLER = "CAVER.Analyst.Workspace";
        private static string SCRIPT_HANDLER = "CAVER.Analyst.Script";

        private static void Main(string[] args)
        {
            Console.WriteLine("*****************************************************************");
            Console.WriteLine("CAVER Analyst File Association Utility");

            Console.WriteLine(" - creates association for Workspace (.cws) and Script (.cas) files");
            Console.WriteLine(" - the utility must be run from within 'Analyst\\bin' directory" );
            Console.WriteLine(" - to remove CAVER Analyst's file associations run with '-remove' parameter");
            Console.WriteLine("*****************************************************************");

            // Any argument ends the run without creating associations; only "-remove", in any
            // letter case, does something.
            if (args.Length > 0)
            {
                switch (args[0].ToLower())
                {
                    case "-remove":
                        RemoveAssociation(".cws", WORKSPACE_HANDLER);
                        RemoveAssociation(".cas", SCRIPT_HANDLER);
                        break;
                }
                return;
            }

            DirectoryInfo execDir = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory;

            string caverAnalystExecName = string.Empty;

            // The last matching file in enumeration order wins when several match; the name test
            // is case-sensitive.
            foreach (FileInfo file in execDir.GetFiles())
            {
                if (file.Name.StartsWith("caver") && file.Extension.ToLower().Contains("exe"))
                    caverAnalystExecName = file.FullName;
            }

            // The parameter becomes part of the open command, so "%1" is replaced by the clicked
            // file's path, e.g. "--workspace=C:\data\a.cws".
            CreateAssociation(execDir, caverAnalystExecName, "\"--workspace=%1\"", ".cws", WORKSPACE_HANDLER,
                              "CAVER Analyst workspace file", WORKSPACE_ICON);
            CreateAssociation(execDir, caverAnalystExecName, "\"--script=%1\"", ".cas", SCRIPT_HANDLER,
                              "CAVER Analyst script file", SCRIPT_ICON);
        }

        private static void CreateAssociation(DirectoryInfo execDir, string caverAnalystExecName, string caverAnalystExecParam, string extension,
            string handlerName, string handlerDescription, String iconName)
        {
            Console.Write(string.Format("  creating '{0}' file association...", extension));

            try
            {
                // An empty name means no executable was found; the throw lands in the catch below
                // and prints FAILED.
                if (caverAnalystExecName.Length == 0)
                    throw new FileNotFoundException("No caver*.exe found", execDir.FullName);

                //check for extension in registry

                RegistryKey extensionKey = Registry.ClassesRoot.OpenSubKey(extension);

                // An extension key that already exists is left untouched, even if it points to
                // another handler, so the handler written below is then not used for that
                // extension.
                if (extensionKey == null)
                {
                    extensionKey = Registry.ClassesRoot.CreateSubKey(extension);
                    extensionKey.SetValue("", handlerName, RegistryValueKind.String);
                }

                //check for handler in registry

                RegistryKey handlerKey = Registry.ClassesRoot.OpenSubKey(handlerName, true);

                // An existing handler key keeps its description; only its icon and command below
                // are overwritten.
                if (handlerKey == null)
                {
                    handlerKey = Registry.ClassesRoot.CreateSubKey(handlerName);
                    handlerKey.SetValue("", handlerDescription, RegistryValueKind.String);
                }

                FileInfo iconFile = new FileInfo(Path.Combine(execDir.FullName, iconName));

                if (iconFile.Exists)
                {
                    //setup icon for handler

                    RegistryKey iconKey
                        = handlerKey.OpenSubKey("DefaultIcon", true);

                    if (iconKey == null)
                        iconKey = handlerKey.CreateSubKey("DefaultIcon", RegistryKeyPermissionCheck.ReadWriteSubTree);

                    // The icon path is quoted so that paths with spaces stay one value.
                    iconKey.SetValue("", string.Format("\"{0}\"", iconFile.FullName), RegistryValueKind.String);
                }

                //setup exec command & parameter for handler

                RegistryKey handlerExecCommandKey = handlerKey.OpenSubKey("shell\\Open\\Command", true);

                if (handlerExecCommandKey == null)
                    handlerExecCommandKey = handlerKey.CreateSubKey("shell\\Open\\Command");

                // caverAnalystExecName is already a full path, so Path.Combine returns it
                // unchanged.
                handlerExecCommandKey.SetValue("", string.Format("\"{0}\" {1}",
                    Path.Combine(execDir.FullName, caverAnalystExecName), caverAnalystExecParam));

                // OK is printed only after every registry write succeeded; any exception, such as
                // a denied write to HKEY_CLASSES_ROOT, gives FAILED and may leave keys half
                // written.
                Console.WriteLine("OK");
            }
            catch (Exception)
            {
                Console.WriteLine("FAILED");
            }
        }

        private static void RemoveAssociation(string extension, string handlerName)
        {
            RegistryKey extensionKey = Registry.ClassesRoot.OpenSubKey(extension);

            // Only an extension key that points at this handler is removed, with any subkeys; only
            // HKCR-wide keys are removed.
            if (extensionKey != null && handlerName.Equals(extensionKey.GetValue("")))
                Registry.ClassesRoot.DeleteSubKeyTree(extension);

            // The handler key is deleted whenever it exists, even if the extension key was left in
            // place because it pointed elsewhere.
            RegistryKey handlerKey = Registry.ClassesRoot.OpenSubKey(handlerName);

            if (handlerKey != null)
                Registry.ClassesRoot.DeleteSubKeyTree(handlerName);
        }
    }
}
