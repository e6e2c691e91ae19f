/*
 * Tests run the association utility as a separate mono process against a throwaway Mono registry,
 * then read HKEY_CLASSES_ROOT in-process to check what it wrote or removed. The static constructor
 * points MONO_REGISTRY_PATH at a fresh temp folder, and the child process inherits it, so both
 * sides use one store. Each test instance builds its own bin folder holding the utility and an
 * empty caver_analyst.exe, and clears the four keys first, so every test starts from nothing. Run
 * returns stdout so tests can check the per-extension OK or FAILED lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Caver.Analyst.AssociationUtility.Tests
{
    public class ProgramTests
    {
        private const string WORKSPACE = "CAVER.Analyst.Workspace";
        private const string SCRIPT = "CAVER.Analyst.Script";

        private readonly string binDir = NewFolder();

        static ProgramTests()
        {
            // Set in the static constructor so it is in place before any instance constructor
            // touches Registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public ProgramTests()
        {
            // An empty placeholder is enough, since the expected open commands only embed its
            // path.
            File.WriteAllBytes(Path.Combine(binDir, "caver_analyst.exe"), new byte[0]);
            // Copying the assembly makes binDir the program's own folder, where the tests expect
            // it to find caver_analyst.exe and the icon.
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(binDir, "AssociationUtility.exe"));
            // With false, DeleteSubKeyTree does not throw when the key is absent, so a clean start
            // needs no checks.
            foreach (string name in new[] { ".cws", ".cas", WORKSPACE, SCRIPT })
                Registry.ClassesRoot.DeleteSubKeyTree(name, false);
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        private string Run(string args, string registryPath = null)
        {
            // The assembly path is quoted because the temp folder path may contain spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(binDir, "AssociationUtility.exe"), args));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Without an override, the child inherits the test process's environment and therefore
            // its registry folder.
            if (registryPath != null)
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;

            using (Process process = Process.Start(info))
            {
                // Stdout is read to the end before WaitForExit, so a full pipe buffer cannot block
                // the child forever.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static string Value(string key)
        {
            using (RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey(key))
            {
                // Null means the key is missing or has no default value, which is what Assert.Null
                // checks rely on.
                return registryKey == null ? null : (string)registryKey.GetValue("");
            }
        }

        [Fact]
        public void CreatesBothAssociations()
        {
            string icon = Path.Combine(binDir, "analyst_workspace.ico");
            File.WriteAllBytes(icon, new byte[0]);
            string exe = Path.Combine(binDir, "caver_analyst.exe");

            string output = Run("");

            Assert.Contains("'.cws' file association...OK", output);
            Assert.Contains("'.cas' file association...OK", output);
            Assert.Equal(WORKSPACE, Value(".cws"));
            Assert.Equal(SCRIPT, Value(".cas"));
            Assert.Equal("CAVER Analyst workspace file", Value(WORKSPACE));
            Assert.Equal("CAVER Analyst script file", Value(SCRIPT));
            Assert.Equal(string.Format("\"{0}\" \"--workspace=%1\"", exe), Value(WORKSPACE + "\\shell\\Open\\Command"));
            Assert.Equal(string.Format("\"{0}\" \"--script=%1\"", exe), Value(SCRIPT + "\\shell\\Open\\Command"));
            Assert.Equal(string.Format("\"{0}\"", icon), Value(WORKSPACE + "\\DefaultIcon"));
            // Only a workspace icon file is created here, so the script class is expected to get
            // no DefaultIcon.
            Assert.Null(Value(SCRIPT + "\\DefaultIcon"));
        }

        [Fact]
        public void KeepsExistingExtensionAndDescriptionButRewritesCommand()
        {
            using (RegistryKey extensionKey = Registry.ClassesRoot.CreateSubKey(".cws"))
                extensionKey.SetValue("", "Other.Handler");
            using (RegistryKey handlerKey = Registry.ClassesRoot.CreateSubKey(WORKSPACE))
                handlerKey.SetValue("", "Other description");
            using (RegistryKey commandKey = Registry.ClassesRoot.CreateSubKey(WORKSPACE + "\\shell\\Open\\Command"))
                commandKey.SetValue("", "other.exe");

            Run("");

            Assert.Equal("Other.Handler", Value(".cws"));
            Assert.Equal("Other description", Value(WORKSPACE));
            // EndsWith is used because the full command begins with the per-test binDir path.
            Assert.EndsWith("caver_analyst.exe\" \"--workspace=%1\"", Value(WORKSPACE + "\\shell\\Open\\Command"));
        }

        [Fact]
        public void RemoveDeletesAssociationsAndUnknownArgumentCreatesNothing()
        {
            // An unrecognised option must leave the registry untouched.
            Run("-x");
            Assert.Null(Value(".cws"));
            Assert.Null(Value(WORKSPACE));

            Run("");
            // The upper-case form must work as well as the lower-case one used below.
            Run("-REMOVE");

            foreach (string name in new[] { ".cws", ".cas", WORKSPACE, SCRIPT, WORKSPACE + "\\shell\\Open\\Command" })
                Assert.Null(Value(name));

            Run("");
            // The extra subkey shows that removal deletes the whole .cas tree, not just an empty
            // key; the .cws key, which now points to another handler, is expected to survive.
            Registry.ClassesRoot.CreateSubKey(".cas\\OpenWithProgids").Close();
            using (RegistryKey extensionKey = Registry.ClassesRoot.CreateSubKey(".cws"))
                extensionKey.SetValue("", "Other.Handler");
            Run("-remove");

            Assert.Equal("Other.Handler", Value(".cws"));
            foreach (string name in new[] { ".cas", WORKSPACE, SCRIPT })
                Assert.Null(Value(name));
        }

        [Fact]
        public void UnwritableRegistryReportsFailed()
        {
            // A plain file given as the registry path leaves the child unable to write, so both
            // associations should report FAILED.
            string plainFile = Path.Combine(binDir, "registry");
            File.WriteAllText(plainFile, "");

            string output = Run("", plainFile);

            Assert.Contains("'.cws' file association...FAILED", output);
            Assert.Contains("'.cas' file association...FAILED", output);
        }
    }
}
