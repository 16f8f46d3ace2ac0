using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs MdaBridge against the device stand-in. The pipe name is fixed, so these tests run one
    /// at a time, and each stops the stand-in it started.
    /// </summary>
    public class MdaBridgeTests : IDisposable
    {
        /// <summary>
        /// Filled on the process's output thread and read on the test thread, so every access locks
        /// it.
        /// </summary>
        private readonly List<string> m_deviceLog = new List<string>();
        private Process m_device;

        private void StartDevice(JObject settings)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, settings.ToString());
            m_device = Programs.Start("MdaServer.exe", file);
            m_device.OutputDataReceived += (sender, e) => { lock (m_deviceLog) m_deviceLog.Add(e.Data); };
            m_device.BeginOutputReadLine();
            WaitForDeviceLine("Listening on com.cvte.maxhub.mdaserver");
        }

        private void WaitForDeviceLine(string line)
        {
            // Up to 100 tries at 50 ms each, about five seconds; if the line never shows up,
            // Assert.Contains fails and reports the log.
            for (int i = 0; i < 100; i++)
            {
                lock (m_deviceLog)
                {
                    if (m_deviceLog.Contains(line))
                    {
                        return;
                    }
                }

                Thread.Sleep(50);
            }

            Assert.Contains(line, m_deviceLog);
        }

        private static JObject Bridge(params string[] args)
        {
            // The bridge exits with 0 even when it reports a failure, so errors are read from
            // success and message in its output.
            Assert.Equal(0, Programs.Run("MdaBridge.exe", out string output, args));
            return JObject.Parse(output);
        }

        public void Dispose()
        {
            // Null in tests that start no device.
            m_device?.Kill();
        }

        [Fact]
        public void GetMachineInfoGivesTheDeviceValuesAndEmptyStringsForTheOthers()
        {
            StartDevice(new JObject
            {
                ["MachineUpgradeMdaService.GetModuleName"] = "MODEL-65",
                ["MachineUpgradeMdaService.GetChipName"] = "CHIP-9",
            });

            JObject result = Bridge("GetMachineInfo");

            Assert.True((bool)result["success"]);
            // The device holds only model and chip; the other two fields come back as empty
            // strings rather than failing the whole call.
            Assert.Equal(JObject.Parse("{ProductModel:'MODEL-65',ChipPlatform:'CHIP-9',SerialNumber:'',TouchVersion:''}"), result["data"]);
        }

        [Fact]
        public void SetBacklightSendsTheLevelAndGivesTheDeviceAnswer()
        {
            StartDevice(new JObject { ["ScreenMdaService.SetBacklight"] = true });

            Assert.True((bool)Bridge("SetBacklight", "0.5")["data"]);
            WaitForDeviceLine("ScreenMdaService.SetBacklight [0.5]");
        }

        [Fact]
        public void SetBacklightOnADeviceWithoutItGivesFalseData()
        {
            StartDevice(new JObject());

            // The lower-case name is still accepted; the device answers 404, which the bridge
            // turns into success with false data.
            JObject result = Bridge("setbacklight", "1");

            Assert.True((bool)result["success"]);
            Assert.False((bool)result["data"]);
        }

        [Fact]
        public void ResetReachesTheDevice()
        {
            StartDevice(new JObject { ["MachineResetMdaService.Reset"] = true });

            Assert.True((bool)Bridge("Reset")["success"]);
            // Reset sends an empty argument array.
            WaitForDeviceLine("MachineResetMdaService.Reset []");
        }

        [Theory]
        [InlineData("Has no args")]
        [InlineData("Unknown method", "Restart")]
        [InlineData("Missing param", "SetBacklight")]
        [InlineData("Param error", "SetBacklight", "abc")]
        [InlineData("Param out of range", "SetBacklight", "1.5")]
        public void ArgumentErrorsGiveTheirMessages(string message, params string[] args)
        {
            // Each row pairs the expected message with the arguments; 1 is accepted elsewhere
            // while 1.5 is rejected, and no device is needed since the bridge rejects these first.
            Assert.Equal(new JObject { ["success"] = false, ["message"] = message }, Bridge(args));
        }

        [Fact]
        public void WithNoDeviceGetMachineInfoFails()
        {
            Assert.False((bool)Bridge("GetMachineInfo")["success"]);
        }
    }
}
