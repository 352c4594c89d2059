/*
 * Builds launcher packages by appending a binary map to a copy of the built
 * ApplicationProgramPackage.exe, runs each one under mono with TMPDIR pointed into a per-test
 * folder, and checks exit codes and the files the packaged scripts leave behind. MakePackage
 * writes the map, Launch runs the result and waits for it to end, and the two facts combine them
 * for a successful run and for several failure cases. Everything lives under one temporary folder
 * that Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the launcher as its users do: mono on a copy of the built .exe with a package appended.
    /// The message boxes of the error paths need a display (Xvfb) and are dismissed with xdotool.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Values written into Config.State and Config.Os; Unix and Stateless are both 1 but go
        /// into different fields.
        /// </summary>
        private const ushort Stateless = 1, Windows = 0x10, Unix = 1, AnyOs = 0;

        /// <summary>
        /// A fresh GUID folder per test instance, so tests never share logs or extraction folders.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Creates the folder on every read, which is harmless because CreateDirectory accepts an
        /// existing folder; Launch passes it as TMPDIR.
        /// </summary>
        private string Temp => Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;

        private string Log => Path.Combine(dir, "log");

        /// <summary>Added to each resource's length, to make a package whose data is cut short.</summary>
        private long missingBytes;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// One entry of the map's configuration list; the defaults give an any-OS, stateless entry
        /// with empty strings and argument lists.
        /// </summary>
        private class Config
        {
            public string Executable = "", DeploymentExecutable = "";
            public string[] Arguments = new string[0], DeploymentArguments = new string[0];
            public ushort State = Stateless, Os = AnyOs;
        }

        /// <summary>
        /// [exe][padding][map: "App", version, name, resources, manifest, data][map length][marker],
        /// with the marker at a multiple of 8 and resource addresses relative to the map.
        /// </summary>
        private string MakePackage(string name, IList<KeyValuePair<string, string>> files, params Config[] configs)
        {
            // The map is built in memory so that its final length is known before the padding is
            // chosen.
            var header = new MemoryStream();
            var w = new BinaryWriter(header);
            // Strings are an Int32 byte count followed by their UTF-8 bytes.
            void Str(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
            void List(string[] l) { w.Write(l.Length); foreach (var s in l) Str(s); }

            Str("App");
            w.Write(1u);
            Str(name);
            w.Write(files.Count);
            var addresses = new List<long>();
            foreach (var f in files)
            {
                Str(f.Key);
                // Remembers where the address placeholder sits so the second loop can patch it
                // once the data's position is known.
                addresses.Add(header.Position);
                w.Write(0L);
                // An int plus the long missingBytes, so the length is written as a long.
                w.Write(Encoding.UTF8.GetByteCount(f.Value) + missingBytes);
            }
            w.Write((uint)configs.Length);
            foreach (var c in configs)
            {
                Str(c.Executable);
                List(c.Arguments);
                w.Write((short)0);
                Str(c.DeploymentExecutable);
                List(c.DeploymentArguments);
                w.Write((short)0);
                w.Write(c.State);
                w.Write(c.Os);
                w.Write(0u);
            }
            // Appends each resource's text after the configurations and writes that offset,
            // relative to the map's start, into its placeholder.
            for (var i = 0; i < files.Count; i++)
            {
                var address = header.Position;
                header.Position = addresses[i];
                w.Write(address);
                header.Position = header.Length;
                w.Write(Encoding.UTF8.GetBytes(files[i].Value));
            }

            var exe = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApplicationProgramPackage.exe"));
            // For a 1000-byte exe and a 45-byte map, 1045 % 8 is 5, so 3 bytes of padding put the
            // map length at 1048 and the marker at 1056.
            var padding = (8 - (exe.Length + header.Length) % 8) % 8;
            var package = Path.Combine(dir, "Launcher.exe");
            using (var output = new BinaryWriter(File.Create(package)))
            {
                output.Write(exe);
                output.Write(new byte[padding]);
                output.Write(header.ToArray());
                output.Write(header.Length);
                output.Write(0xDE_AD_FA_CE_BE_EF_CA_FEul);
            }
            return package;
        }

        private int Launch(string package, bool dismissMessageBox = false)
        {
            var start = new ProcessStartInfo("mono", package) { UseShellExecute = false };
            start.EnvironmentVariables["TMPDIR"] = Temp;
            using (var process = Process.Start(start))
            {
                // Each failed 500 ms wait tries one xdotool dismissal; after about 121 waits,
                // roughly a minute, the launcher is killed and the test fails with a timeout.
                for (var tries = 0; !process.WaitForExit(500) && tries < 120; tries++)
                {
                    if (dismissMessageBox)
                    {
                        Process.Start(new ProcessStartInfo("xdotool", "search --name ^(Pkg|Application.Program.Package)$ windowfocus key Return") { UseShellExecute = false })?.WaitForExit();
                    }
                }
                if (!process.HasExited)
                {
                    process.Kill();
                    throw new TimeoutException("The launcher did not end.");
                }
                return process.ExitCode;
            }
        }

        private static KeyValuePair<string, string> Entry(string name, string text) => new KeyValuePair<string, string>(name, text);

        /// <summary>
        /// Appends "deploy" and the working directory to the file named by its first argument.
        /// </summary>
        private static readonly KeyValuePair<string, string> Deploy = Entry("deploy.sh", "echo deploy $(pwd) >> \"$1\"\n");

        [Fact]
        public void ExtractsDeploysRunsAndRemovesAStatelessPackage()
        {
            var copy = Path.Combine(dir, "copy");
            // The Windows entry and the any-OS entry with a bogus executable come first, so the
            // log only comes out right if the launcher picks the Unix entry.
            var package = MakePackage("Pkg", new[] { Deploy, Entry("bin/run.sh", "echo run $(pwd) >> \"$1\"\ncp -r . \"$2\"\n") },
                new Config { Os = Windows, Executable = "wrong" },
                new Config { Executable = "wrong" },
                new Config
                {
                    Os = Unix,
                    DeploymentExecutable = "/bin/sh", DeploymentArguments = new[] { "deploy.sh", Log },
                    Executable = "/bin/sh", Arguments = new[] { "bin/run.sh", Log, copy },
                });

            Assert.Equal(0, Launch(package));

            // The test expects extraction into a folder named after the package under TMPDIR.
            var folder = Path.Combine(Temp, "Pkg");
            Assert.Equal(new[] { "deploy " + folder, "run " + folder }, File.ReadAllLines(Log));
            Assert.Equal(Deploy.Value, File.ReadAllText(Path.Combine(copy, "deploy.sh")));
            // run.sh copied the extracted tree out because the launcher removes the folder
            // afterwards, as the last assertion checks.
            Assert.StartsWith("echo run", File.ReadAllText(Path.Combine(copy, "bin", "run.sh")));
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void StopsOnFailedDeploymentMissingPlatformEscapingResourceAndBrokenPackage()
        {
            var failing = MakePackage("Pkg", new[] { Entry("deploy.sh", "exit 4\n") },
                new Config { DeploymentExecutable = "/bin/sh", DeploymentArguments = new[] { "deploy.sh" }, Executable = "/usr/bin/touch", Arguments = new[] { Log } });
            // A missing log shows that touch never ran after deploy.sh exited with 4.
            Assert.Equal(3, Launch(failing, true));
            Assert.False(File.Exists(Log));

            var windowsOnly = MakePackage("Pkg", new[] { Deploy }, new Config { Os = Windows });
            Assert.Equal(2, Launch(windowsOnly, true));

            // The name climbs out of the extraction folder, so a file named x directly under Temp
            // would mean it escaped.
            var escaping = MakePackage("Pkg", new[] { Entry("../x", "outside") }, new Config { Os = Unix });
            Assert.NotEqual(0, Launch(escaping));
            Assert.False(File.Exists(Path.Combine(Temp, "x")));

            // A bare copy of the exe with nothing appended.
            var noPackage = Path.Combine(dir, "Bare.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApplicationProgramPackage.exe"), noPackage);
            Assert.NotEqual(0, Launch(noPackage, true));

            // Each declared length grows by 1 MiB, past the end of the data actually written.
            missingBytes = 1 << 20;
            var truncated = MakePackage("Pkg", new[] { Deploy }, new Config { Os = Unix });
            Assert.NotEqual(0, Launch(truncated));
        }
    }
}
