/*
 * Runs Setup.exe under mono into a folder whose path has a space, with the sc.exe and
 * ServiceController stubs keeping their records under Dir/sc, and checks the install, the
 * service's process and the exit code.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class SetupTests : MonoMachine
    {
        private string Install => Path.Combine(Dir, "Program Files", "FTDILatencyAdjuster");

        private string Setup(out int exitCode)
        {
            // Quoted because Install contains "Program Files".
            return Run("mono", Path.Combine(Bin, "Setup.exe") + " \"" + Install + "\"", out exitCode);
        }

        [Fact]
        public void InstallsIntoANewFolderThenRestartsTheRunningServiceOnASecondRun()
        {
            string lockFile = Path.Combine(Dir, "sc", "FTDILatencyAdjuster.lock");

            string output = Setup(out int exitCode);

            Assert.True(exitCode == 0, output);
            Assert.Contains("Service installed successfully", output);
            Assert.True(File.Exists(Path.Combine(Install, "Setup.exe")));
            Assert.True(File.Exists(Path.Combine(Install, "FTDILatencyAdjuster.exe")));
            // The recorded image path is quoted because of the space.
            Assert.StartsWith("\"", File.ReadAllText(Path.Combine(Dir, "sc", "FTDILatencyAdjuster")));
            Assert.True(Alive(lockFile));
            // Kept to show that the second run replaced the process with a new one.
            string firstPid = File.ReadAllText(lockFile);

            output = Setup(out exitCode);

            Assert.True(exitCode == 0, output);
            Assert.Contains("Stopping Service", output);
            Assert.DoesNotContain("Service isn't yet installed", output);
            Assert.NotEqual(firstPid, File.ReadAllText(lockFile));
            Assert.True(Alive(lockFile));
        }

        [Fact]
        public void ARecordedServiceWithoutItsBinaryFailsToStart()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "sc"));
            // A bare path to a binary that isn't there, so the stub's Start throws and Setup exits
            // with 1.
            File.WriteAllText(Path.Combine(Dir, "sc", "FTDILatencyAdjuster"), Path.Combine(Dir, "missing", "FTDILatencyAdjuster.exe"));

            string output = Setup(out int exitCode);

            Assert.Equal(1, exitCode);
            Assert.Contains("Couldn't start installed service", output);
        }
    }
}
