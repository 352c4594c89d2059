/*
 * Parses a table of launch configurations from a stream and indexes them by operating system, then
 * by architecture, so a lookup takes two dictionary steps. The constructor reads a 32-bit count
 * followed by that many records. The nested Configuration constructor decodes each record field by
 * field in a fixed order. Lookups return null rather than throwing when a pair is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ApplicationProgramPackage
{
    public class Manifest
    {
        /// <summary>
        /// The outer key is the OS and the inner key is the architecture; the All values are stored
        /// as ordinary keys, which Program searches as wildcard fallbacks.
        /// </summary>
        public Dictionary<Configuration.OsType, Dictionary<Configuration.ArchitectureType, Configuration>> Configurations { get; }

        public Manifest(Stream stream)
        {
            uint objectCount = Binary.ReadU32(stream);
            Configurations = new Dictionary<Configuration.OsType, Dictionary<Configuration.ArchitectureType, Configuration>>();
            for (int i = 0; i < objectCount; i++)
            {
                Configuration c = new Configuration(stream);
                if (!Configurations.ContainsKey(c.Os))
                {
                    Configurations[c.Os] = new Dictionary<Configuration.ArchitectureType, Configuration>();
                }
                // A later record with the same OS and architecture replaces the earlier one, so
                // the last duplicate wins.
                Configurations[c.Os][c.Architecture] = c;
            }
        }

        public bool HasConfiguration(Configuration.OsType os, Configuration.ArchitectureType arch)
        {
            return Configurations.ContainsKey(os) && Configurations[os].ContainsKey(arch);
        }

        public Configuration GetConfiguration(Configuration.OsType os, Configuration.ArchitectureType arch)
        {
            // Returns null when either key is missing, so callers must either check
            // HasConfiguration first or handle null.
            if (HasConfiguration(os, arch)) { return Configurations[os][arch]; }
            else { return null; }
        }

        public class Configuration
        {
            public enum StateType : int
            {
                Stateless = 0x01,
                Stateful = 0x02,
            }

            public enum OsType : int
            {
                All = 0x0000,
                Windows = 0x0010,
                Unix = 0x0001,
                Mac = 0x0002,
            }

            public enum ArchitectureType : int
            {
                All = 0x00000000,
                X86 = 0x00000001,
                X64 = 0x00000002,
                Arm = 0x00000011,
                Arm64 = 0x00000012,
            }

            /// <summary>
            /// Stateful configurations install under the user's application data folder and
            /// anything else under the temp path; Program deletes a stateless install directory
            /// after the run.
            /// </summary>
            public string Location
            {
                get
                {
                    switch (State)
                    {
                        case StateType.Stateful:
                            return DefaultStatefulLocation;
                        default:
                            return DefaultStatelessLocation;
                    }
                }
            }
            public string Executable { get; }
            public IReadOnlyList<string> Arguments { get; }
            public bool Privilege { get; }
            public string DeploymentExecutable { get; }
            public IReadOnlyList<string> DeploymentArguments { get; }
            public bool DeploymentPrivilege { get; }
            public StateType State { get; }
            public OsType Os { get; }
            public ArchitectureType Architecture { get; }

            private static readonly string DefaultStatelessLocation = Path.GetTempPath();
            /// <summary>
            /// The path is built with forward slashes and then converted to the platform separator,
            /// so the same expression yields a native path on Windows and Unix.
            /// </summary>
            private static readonly string DefaultStatefulLocation = (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/ApplicationProgramPackage").Replace('/', Path.DirectorySeparatorChar);

            public Configuration(Stream stream)
            {
                Executable = Binary.ReadString(stream);
                Arguments = Binary.ReadStringList(stream);
                // Only exactly 1 counts as true; 0, 2 or any other value is false.
                Privilege = Binary.ReadI16(stream) == 1;
                DeploymentExecutable = Binary.ReadString(stream);
                DeploymentArguments = Binary.ReadStringList(stream);
                DeploymentPrivilege = Binary.ReadI16(stream) == 1;

                // Values outside an enum fall back to a default instead of failing. An unknown
                // state becomes Stateless, an unknown OS becomes All and an unknown architecture
                // becomes All. The record still loads but then matches as a wildcard.
                int stateSpecifier = Binary.ReadU16(stream);
                if (Enum.IsDefined(typeof(StateType), stateSpecifier)) { State = (StateType)stateSpecifier; }
                else { State = StateType.Stateless; }

                int osSpecifier = Binary.ReadU16(stream);
                if (Enum.IsDefined(typeof(OsType), osSpecifier)) { Os = (OsType)osSpecifier; }
                else { Os = OsType.All; }

                // The value is read as unsigned and then cast, so anything above int.MaxValue
                // turns negative, fails IsDefined and lands on All.
                int archSpecifier = (int)Binary.ReadU32(stream);
                if (Enum.IsDefined(typeof(ArchitectureType), archSpecifier)) { Architecture = (ArchitectureType)archSpecifier; }
                else { Architecture = ArchitectureType.All; }
            }
        }
    }
}
