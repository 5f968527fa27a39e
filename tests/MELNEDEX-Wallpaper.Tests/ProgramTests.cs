/*
 * Tests the program's install step and its Start with Windows toggle against the real current-user
 * registry and install folder. The constructor records the host's state: the outermost missing
 * part of the Run key path and of the install folder, the Run key's values, and any installed exe
 * and video bytes. Dispose uses that record to put everything back. xUnit builds a new instance
 * for each test, so each test gets its own snapshot and rollback. The private Install method is
 * reached through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace SolsaRen.Tests {
    // Windows always has the HKCU Run key; Mono's registry starts without it, so each test
    // sets it up as the host's state and puts the registry and install folder back afterwards.
    public sealed class ProgramTests : IDisposable {
        const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        readonly string missingKey, missingDir;
        readonly string[] runNames;
        readonly object[] runValues;
        readonly byte[] exe, video;

        public ProgramTests() {
            // Checked before CreateSubKey below, so missingKey names only keys this test run
            // creates.
            missingKey = OutermostMissing(RunKeyPath, '\\', name => { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(name)) return key != null; });
            missingDir = OutermostMissing(Program.InstallDir, Path.DirectorySeparatorChar, Directory.Exists);
            // CreateSubKey opens the key or creates it, so every test starts with a Run key
            // present.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath)) {
                runNames = key.GetValueNames();
                runValues = Array.ConvertAll(runNames, name => key.GetValue(name));
            }
            exe = File.Exists(Program.InstalledExe) ? File.ReadAllBytes(Program.InstalledExe) : null;
            video = File.Exists(Program.InstalledVideo) ? File.ReadAllBytes(Program.InstalledVideo) : null;
        }

        public void Dispose() {
            // Deleting the outermost created key removes everything the test added. Otherwise the
            // key is recreated if a test deleted it, the program's value is dropped and the saved
            // values are written back.
            if (missingKey != null) Registry.CurrentUser.DeleteSubKeyTree(missingKey, false);
            else using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath)) {
                key.DeleteValue(Program.RunKeyName, false);
                for (int i = 0; i < runNames.Length; i++) key.SetValue(runNames[i], runValues[i]);
            }
            // A folder created during the test holds the exe and video, so deleting it leaves
            // nothing to restore.
            if (missingDir != null) { if (Directory.Exists(missingDir)) Directory.Delete(missingDir, true); return; }
            Restore(Program.InstalledExe, exe);
            Restore(Program.InstalledVideo, video);
        }

        // The outermost of path and its parents that does not exist yet, or null when path exists.
        static string OutermostMissing(string path, char separator, Func<string, bool> exists) {
            string missing = null;
            // For "A\B\C" where only "A" exists, "A\B\C" and then "A\B" are recorded and "A" stops
            // the loop, giving "A\B". With no separator left, Max turns -1 into 0, and the empty
            // string ends the loop.
            for (string p = path; p.Length > 0 && !exists(p); p = p.Substring(0, Math.Max(p.LastIndexOf(separator), 0))) missing = p;
            return missing;
        }

        static void Restore(string path, byte[] content) {
            // Null content means the file was absent at the start, so it is deleted instead.
            if (content != null) File.WriteAllBytes(path, content);
            else if (File.Exists(path)) File.Delete(path);
        }

        static void Install(bool startWithWindows) {
            // Errors thrown by Install arrive wrapped in TargetInvocationException.
            typeof(Program).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { startWithWindows });
        }

        static object RunValue() {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath)) return key.GetValue(Program.RunKeyName);
        }

        [Fact]
        public void SetupInstallsExeAndVideoAndSetsOrClearsTheRunValue() {
            Install(true);
            string running = typeof(Program).Assembly.Location;
            Assert.Equal(File.ReadAllBytes(running), File.ReadAllBytes(Program.InstalledExe));
            byte[] mp4 = File.ReadAllBytes(Program.InstalledVideo);
            Assert.True(mp4.Length >= 1024);
            // Bytes 4 to 7 of an MP4 file hold the type of its first box, which is "ftyp".
            Assert.Equal("ftyp", Encoding.ASCII.GetString(mp4, 4, 4));
            Assert.Equal("\"" + Program.InstalledExe + "\" --wallpaper", RunValue());

            Install(false);
            Assert.Null(RunValue());
        }

        [Fact]
        public void TrayStartWithWindowsSwitchesTheRunValue() {
            Program.SetStartWithWindows(true);
            Assert.True(Program.StartsWithWindows());
            Program.SetStartWithWindows(false);
            Assert.False(Program.StartsWithWindows());
        }

        [Fact]
        public void StartWithWindowsFailsWithoutTheRunKey() {
            // Without the Run key, enabling must throw and reading must report false.
            Registry.CurrentUser.DeleteSubKeyTree(RunKeyPath);
            var ex = Assert.Throws<InvalidOperationException>(() => Program.SetStartWithWindows(true));
            Assert.Equal("Windows startup settings are unavailable.", ex.Message);
            Assert.False(Program.StartsWithWindows());
        }
    }
}
