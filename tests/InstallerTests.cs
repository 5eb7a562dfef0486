/*
 * Runs the example installer script under bash in a fresh temp folder passed as WORK, then reads
 * back the ESharp targets file under that folder. The script is expected to write its devenv
 * arguments to devenv.args, one per line. The tests check that install writes the given path into
 * NBusinessPath and that a second install keeps the first path. They also check that uninstall
 * adds another devenv call and that without a path the '.' placeholder stays.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NBusiness.Tests
{
    public class InstallerTests
    {
        const string Targets = @"MSBuild\NBusiness\ESharp\2.0\ESharp.targets";

        static string Run(string work, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("bash", "example/Installer/run " + String.Join(" ", args));
            start.WorkingDirectory = ShopExample.Root;
            start.UseShellExecute = false;
            start.EnvironmentVariables["WORK"] = work;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // A nonzero exit fails the test before the targets file is read.
                Assert.Equal(0, process.ExitCode);
            }
            return File.ReadAllText(Path.Combine(work, Targets));
        }

        static string NewWork()
        {
            // A folder named by a new GUID keeps runs apart, so each test starts without a targets
            // file or devenv.args.
            string work = Path.Combine(Path.GetTempPath(), "nbusiness-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            return work;
        }

        [Fact]
        public void InstallSetsTheTargetAndRunsDevenvSetup()
        {
            string work = NewWork();
            string targets = Run(work, "install", "/opt/NBusiness");
            Assert.Contains("<NBusinessPath>/opt/NBusiness</NBusinessPath>", targets);
            Assert.DoesNotContain("<NBusinessPath>.</NBusinessPath>", targets);
            Assert.Equal(new[] { "/setup" }, File.ReadAllLines(Path.Combine(work, "devenv.args")));

            // A second install with another path leaves the file exactly as the first install
            // wrote it.
            Assert.Equal(targets, Run(work, "install", "/opt/other"));
            Run(work, "uninstall");
            // After install, install again and uninstall, devenv.args holds three lines.
            Assert.Equal(3, File.ReadAllLines(Path.Combine(work, "devenv.args")).Length);
        }

        [Fact]
        public void InstallWithoutTargetLeavesTheFile()
        {
            string work = NewWork();
            Assert.Contains("<NBusinessPath>.</NBusinessPath>", Run(work, "install"));
            Assert.Equal(new[] { "/setup" }, File.ReadAllLines(Path.Combine(work, "devenv.args")));
        }
    }
}
