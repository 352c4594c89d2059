/*
 * Launches an application packaged inside its own executable. It copies itself to a temp file,
 * reads the package from that copy and picks the configuration matching the running OS and
 * architecture. It then extracts every resource into a per-package directory. The optional
 * deployment command runs from there first, then the main executable, each awaited until it exits.
 * Failures show a message box and end the process with a distinct code: 1 for an unsupported
 * platform, 2 for no matching configuration and 3 for a failed deployment.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ApplicationProgramPackage
{
    class Program
    {
        /// <summary>
        /// Any platform other than these three throws TargetException, which GetConfiguration turns
        /// into exit code 1.
        /// </summary>
        private static Manifest.Configuration.OsType GetCurrentOsType()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                    return Manifest.Configuration.OsType.Unix;
                case PlatformID.Win32NT:
                    return Manifest.Configuration.OsType.Windows;
                case PlatformID.MacOSX:
                    return Manifest.Configuration.OsType.Mac;
                default:
                    throw new TargetException("Unsupported OS");
            }
        }

        /// <summary>
        /// Uses the process architecture first and falls back to the OS architecture only when the
        /// process value is none of the four known ones; if neither matches, it throws
        /// TargetException.
        /// </summary>
        private static Manifest.Configuration.ArchitectureType GetCurrentArchitectureType()
        {
            Architecture arch = RuntimeInformation.ProcessArchitecture;
            switch (arch)
            {
                case Architecture.X64:
                    return Manifest.Configuration.ArchitectureType.X64;
                case Architecture.X86:
                    return Manifest.Configuration.ArchitectureType.X86;
                case Architecture.Arm:
                    return Manifest.Configuration.ArchitectureType.Arm;
                case Architecture.Arm64:
                    return Manifest.Configuration.ArchitectureType.Arm64;
            }

            arch = RuntimeInformation.OSArchitecture;
            switch (arch)
            {
                case Architecture.X64:
                    return Manifest.Configuration.ArchitectureType.X64;
                case Architecture.X86:
                    return Manifest.Configuration.ArchitectureType.X86;
                case Architecture.Arm:
                    return Manifest.Configuration.ArchitectureType.Arm;
                case Architecture.Arm64:
                    return Manifest.Configuration.ArchitectureType.Arm64;
                default:
                    throw new TargetException("Unsupported Architecture");
            }
        }

        private static Manifest.Configuration GetConfiguration(PackageInfo pkg)
        {
            try
            {
                Manifest.Configuration.OsType os = GetCurrentOsType();
                Manifest.Configuration.ArchitectureType arch = GetCurrentArchitectureType();

                // The search goes from most to least specific: exact pair, then the OS with any
                // architecture, then any OS with the exact architecture, then the full wildcard.
                // For example, a Windows X64 process with entries only for (Windows, All) and
                // (All, X64) gets the (Windows, All) entry.
                if (pkg.Manifest.HasConfiguration(os, arch)) { return pkg.Manifest.GetConfiguration(os, arch); }
                if (pkg.Manifest.HasConfiguration(os, Manifest.Configuration.ArchitectureType.All)) { return pkg.Manifest.GetConfiguration(os, Manifest.Configuration.ArchitectureType.All); }
                if (pkg.Manifest.HasConfiguration(Manifest.Configuration.OsType.All, arch)) { return pkg.Manifest.GetConfiguration(Manifest.Configuration.OsType.All, arch); }
                if (pkg.Manifest.HasConfiguration(Manifest.Configuration.OsType.All, Manifest.Configuration.ArchitectureType.All)) { return pkg.Manifest.GetConfiguration(Manifest.Configuration.OsType.All, Manifest.Configuration.ArchitectureType.All); }

                MessageBox.Show(pkg.Name + " is not support this platform.", pkg.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(2);
            }
            catch (TargetException)
            {
                MessageBox.Show("This platform is not supported.", "Application Program Package", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
            // Environment.Exit ends the process, so a caller either receives a configuration or
            // the process has already ended.
            return null;
        }

        private static int StartExecute(string location, string executable, IReadOnlyList<string> arguments, bool privilege)
        {
            // A null or empty executable means there is nothing to run and counts as success,
            // which lets a configuration leave out the deployment step.
            if (executable == null || executable.Length == 0) { return 0; }
            string args = "";
            if (arguments.Count == 1)
            {
                args = arguments[0];
            }
            else if (arguments.Count > 0)
            {
                // Arguments are joined with single spaces into one string, so ["-a", "x y"]
                // becomes "-a x y".
                args = arguments.Aggregate((a1, a2) => a1 + " " + a2);
            }
            // Relative executables resolve against the extraction directory; rooted paths are used
            // as given.
            if (!Path.IsPathRooted(executable))
            {
                executable = (location + "/" + executable).Replace('/', Path.DirectorySeparatorChar);
            }

            var processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = executable;
            if (privilege)
            {
                // The "runas" verb asks the shell to launch the process with elevated rights.
                processStartInfo.Verb = "runas";
            }
            processStartInfo.CreateNoWindow = true;
            processStartInfo.Arguments = args;
            processStartInfo.WorkingDirectory = location;
            try
            {
                var process = Process.Start(processStartInfo);
                process.WaitForExit();
                return process.ExitCode;
            }
            catch(Exception)
            {
                // Any failure to start or wait maps to 127, which Main reads as "could not start"
                // for the main program and as a non-zero result for deployment.
                return 127;
            }
        }

        public static void Main(string[] args)
        {
            string tempDirectoryName = Path.GetTempPath();
            // The launcher reads its appended package from a copy, because the running executable
            // is locked. The copy is deleted once every resource has been extracted from it, or
            // reading or extracting has failed.
            string appTempFilename = tempDirectoryName + Path.DirectorySeparatorChar + Guid.NewGuid().ToString();
            // The copy gets a random GUID name in the temp directory, so concurrent launches do
            // not overwrite each other's copy.
            File.Copy(Assembly.GetExecutingAssembly().Location, appTempFilename);
            PackageInfo package;
            Manifest.Configuration configuration;
            string appDirectoryName;
            try
            {
                package = new PackageInfo(appTempFilename);
                configuration = GetConfiguration(package);
                // Any trailing separator on the base location is trimmed, so exactly one separator
                // joins it to the package name.
                appDirectoryName = configuration.Location.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar+ package.Name;

                Directory.CreateDirectory(appDirectoryName);
                foreach (var resource in package.Resources)
                {
                    // Each resource receives the temp copy's path, the target directory and the
                    // package's MapIndex to extract from.
                    resource.ExtractTo(appTempFilename, appDirectoryName, package.MapIndex);
                }
            }
            finally
            {
                File.Delete(appTempFilename);
            }

            // Deployment must return 0; any other code, including 127 for a start failure, stops
            // with exit code 3 before the main program runs.
            if (StartExecute(appDirectoryName, configuration.DeploymentExecutable, configuration.DeploymentArguments, configuration.DeploymentPrivilege) != 0)
            {
                MessageBox.Show("Deployment failed.", package.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(3);
            }
            // Only a start failure is reported here; the main program's own exit code is otherwise
            // ignored, and cleanup still follows.
            if (StartExecute(appDirectoryName, configuration.Executable, configuration.Arguments, configuration.Privilege) == 127)
            {
                MessageBox.Show("Failed to start " + package.Name + ".", package.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Remove files and directory after execute
            if (configuration.State == Manifest.Configuration.StateType.Stateless)
            {
                // The recursive delete removes everything that was extracted, so the next launch
                // extracts again; stateful installs stay in place.
                Directory.Delete(appDirectoryName, true);
            }
        }
    }
}
