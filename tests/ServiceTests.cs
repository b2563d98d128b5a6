/*
 * Checks the FTDI latency service, both run under mono-service and through SetupECGDrivers
 * directly, by its registry values and Application log entries.
 */
using FTDILatencyAdjuster;
using Microsoft.Win32;
using System.IO;
using Xunit;

namespace Tests
{
    public class ServiceTests : MonoMachine
    {
        [Fact]
        public void ServiceSetsSeededDevicesToTwoOnItsFirstTick()
        {
            Seed("CurrentControlSet", "VID_0403+PID_6001+A", 16);
            Seed("ControlSet002", "VID_0403+PID_6001+B", 16);

            // The lock file lies in Dir, so Dispose stops the service after the test.
            Run("mono-service", "-l:" + Path.Combine(Dir, "service.lock") + " " + Path.Combine(Bin, "FTDILatencyAdjuster.exe"), out int exitCode);

            Assert.Equal(0, exitCode);
            // Mono writes a key to disk once the service closes it, past that device's log entry.
            Assert.True(WaitFor(() => Equals(Latency("CurrentControlSet", "VID_0403+PID_6001+A"), 2) && Equals(Latency("ControlSet002", "VID_0403+PID_6001+B"), 2)));
            // One entry per rewritten device, here one in each control set.
            Assert.Equal(new[] { "Latency for FTDI set to 2.", "Latency for FTDI set to 2." }, Log());
        }

        [Fact]
        public void OnlyAValueOtherThanIntTwoIsRewritten()
        {
            Seed("CurrentControlSet", "A", 2);
            // The string "2" differs from the int 2, so only B is rewritten: Assert.Equal against
            // the boxed value passes only for an int, and the log holds one entry.
            Seed("ControlSet001", "B", "2");

            Assert.True(FTDILatencyAdjusterService.SetupECGDrivers());

            Assert.Equal(2, Latency("CurrentControlSet", "A"));
            Assert.Equal(2, Latency("ControlSet001", "B"));
            Assert.Equal(new[] { "Latency for FTDI set to 2." }, Log());
        }

        [Fact]
        public void MissingDeviceParametersAndControlSetsAreSkipped()
        {
            // An instance key with no Device Parameters, which must stay without one.
            Registry.LocalMachine.CreateSubKey(Instance("CurrentControlSet", "A")).Dispose();
            Seed("ControlSet001", "B", 16);

            Assert.True(FTDILatencyAdjusterService.SetupECGDrivers());

            Assert.Null(Registry.LocalMachine.OpenSubKey(Instance("CurrentControlSet", "A") + "\\Device Parameters"));
            Assert.Equal(2, Latency("ControlSet001", "B"));
        }
    }
}
