using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Module.AvigilonService;
using Module.Interface;
using Xunit;

namespace Valvoro.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The expected record line is recorder, alarm and text, where the text is the description
        /// the service builds from the mapping's destination.
        /// </summary>
        const string Alarm = "NVR1\tPerimeter Alarm\tClear Set destined for Perimeter Alarm";

        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "valvoro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void WriteAvigilonConfig(string dir, string password)
        {
            ModuleConfig.Save(Path.Combine(dir, "AvigilonConfig.xml"), new AvigilonConfig
            {
                NvrName = "NVR1",
                Username = "admin",
                Password = Convert.ToBase64String(Encoding.UTF8.GetBytes(password)),
            });
        }

        /// <summary>
        /// One RLS/REC sensor at node RLS001 maps AM to "Perimeter Alarm" and has ping checks
        /// enabled with "Sensor Offline" as their destination. The service listens on the given
        /// loopback port with the given protocol.
        /// </summary>
        static void WriteValvoroConfig(string dir, string protocol, int port)
        {
            File.WriteAllText(Path.Combine(dir, "ValvoroConfig.xml"),
$@"<RedConfig>
  <Sensors>
    <RedSensor>
      <Type>RLS</Type><SubType>REC</SubType><Node>RLS001</Node><Address>127.0.0.1</Address>
      <PingSettings><SendingInterval>1</SendingInterval><RetryCount>1</RetryCount><Enabled>true</Enabled><Destination>Sensor Offline</Destination></PingSettings>
      <Mapping><RedMap><Source>[Trouble code] AM</Source><Destination>Perimeter Alarm</Destination><Enabled>true</Enabled></RedMap></Mapping>
    </RedSensor>
  </Sensors>
  <BindIPAndPort>127.0.0.1:{port}</BindIPAndPort>
  <Protocol>{protocol}</Protocol>
</RedConfig>");
        }

        /// <summary>
        /// A missing file reads as no lines, so "nothing recorded yet" and "no file" look the same
        /// to callers.
        /// </summary>
        static string[] Record(string dir)
        {
            string file = Path.Combine(dir, "AvigilonDotNet.Record.txt");
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        /// <summary>
        /// Runs the built service under mono-service from a copy of its folder, sends status
        /// strings through the sender that <paramref name="connect"/> opens, stops it through its lock file and returns what
        /// the recorder stand-in recorded after the service was seen relaying.
        /// </summary>
        static string[] RunService(string protocol, int port, Func<Action<string>> connect)
        {
            string here = Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location);
            // The service's build output sits four levels up, under bin, then the same
            // configuration folder as the tests, then net48. The configuration name is taken from
            // the parent of the test output folder.
            string built = Path.GetFullPath(Path.Combine(here, "../../../../ValvoroService/bin",
                                                         new DirectoryInfo(here).Parent.Name, "net48"));
            string dir = NewFolder();
            // A record file left in the build output is not copied, so it cannot pass for a
            // relayed alarm.
            foreach (string file in Directory.GetFiles(built).Where(f => !f.EndsWith("AvigilonDotNet.Record.txt")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));

            string conf = Path.Combine(dir, "conf");
            Directory.CreateDirectory(conf);
            string exeConfig = Path.Combine(dir, "ValvoroService.exe.config");
            // string.Replace fills every empty <value></value> in the service's config file with
            // the conf folder.
            File.WriteAllText(exeConfig, File.ReadAllText(exeConfig).Replace("<value></value>", "<value>" + conf + "</value>"));
            // The log folder is redirected into the temporary folder, so log.txt can be checked
            // for a clean shutdown at the end.
            File.WriteAllText(Path.Combine(dir, "log.config"), File.ReadAllText(Path.Combine(dir, "log.config"))
                .Replace("%envFolderPath{CommonApplicationData}/Alvaro/ValvoroServer/Log", dir));
            // The recorder has NVR1 with admin/pw and both alarms that the sensor configuration
            // names.
            File.WriteAllText(Path.Combine(dir, "AvigilonDotNet.Nvrs.xml"),
                "<Nvrs><Nvr Name='NVR1' Username='admin' Password='pw'><Alarm Name='Perimeter Alarm'/><Alarm Name='Sensor Offline'/></Nvr></Nvrs>");
            WriteAvigilonConfig(conf, "pw");
            WriteValvoroConfig(conf, protocol, port);

            // --no-daemon keeps mono-service in the foreground so the Process can be waited on.
            // The lock file receives the process id used to stop it.
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -d:{dir} -l:{dir}/lock ValvoroService.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
            };
            // MONO_IOMAP=all makes Mono treat file paths case-insensitively and accept
            // backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process service = Process.Start(start))
            {
                try
                {
                    Action<string> send = null;
                    // Until the service relays, a mapped code is sent again and again (CL in
                    // between makes AM new each time).
                    for (int i = 0; i < 60 && Record(dir).Length == 0; i++)
                    {
                        Thread.Sleep(500);
                        try
                        {
                            // Until the service listens, connecting can throw SocketException,
                            // which is caught and retried on the next pass. Once opened, a sender
                            // is reused. Sixty passes of about 700 ms give the service roughly 40
                            // seconds.
                            send = send ?? connect();
                            send("RLS001 CL");
                            Thread.Sleep(200);
                            send("RLS001 AM");
                        }
                        catch (SocketException) { }
                    }
                    Assert.NotEmpty(Record(dir));
                    // Apart in time, so that TCP does not join the strings into one read.
                    Thread.Sleep(500);
                    // CL clears AM, so the sequence below starts with no active codes. The sleep
                    // lets any alarm from the priming land before the record is deleted.
                    send("RLS001 CL");
                    Thread.Sleep(1000);
                    File.Delete(Path.Combine(dir, "AvigilonDotNet.Record.txt"));

                    // The first "AM TA" makes AM new and relays Perimeter Alarm, since TA has no
                    // mapping. The repeat has no new codes, and "TA" alone has no mapped code. So
                    // exactly one line is expected, and no "Sensor Offline" line.
                    foreach (string text in new[] { "RLS001 AM TA", "RLS001 AM TA", "RLS001 TA" })
                    {
                        send(text);
                        Thread.Sleep(500);
                    }
                    // Gives the ping check, which runs each second, time to raise anything.
                    Thread.Sleep(2000);
                    return Record(dir);
                }
                finally
                {
                    // Killing the id from the lock file ends the service. The log must then show
                    // "Shutting Down Service" within 30 seconds.
                    if (File.Exists(Path.Combine(dir, "lock")))
                        Process.Start("kill", File.ReadAllText(Path.Combine(dir, "lock")).Trim()).WaitForExit();
                    Assert.True(service.WaitForExit(30000), "the service did not stop");
                    Assert.Contains("Shutting Down Service", File.ReadAllText(Path.Combine(dir, "log.txt")));
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void Service_RelaysNewMappedCodesReceivedOverUdp()
        {
            string[] record = RunService("UDP", 35501, () =>
            {
                var udp = new UdpClient();
                // The ASCII text is one byte per character, so text.Length is the byte count.
                return text => udp.Send(Encoding.ASCII.GetBytes(text), text.Length, "127.0.0.1", 35501);
            });
            Assert.Equal(new[] { Alarm }, record);
        }

        [Fact]
        public void Service_RelaysNewMappedCodesReceivedOverTcp()
        {
            string[] record = RunService("TCP", 35502, () =>
            {
                // NoDelay sends each write at once rather than holding small writes to merge them.
                var tcp = new TcpClient("127.0.0.1", 35502) { NoDelay = true };
                return text => tcp.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
            });
            Assert.Equal(new[] { Alarm }, record);
        }

        [Fact]
        public void AvigilonService_LearnsTheRecordersAlarmsOnlyWithTheRightPassword()
        {
            string dir = NewFolder();
            var settings = new Dictionary<string, object> { { "ConfigDirectory", dir } };

            WriteAvigilonConfig(dir, "wrong");
            var refused = new AvigilonService();
            refused.Initialise(settings);
            // With the wrong password the recorder's alarms stay unknown, so there are no events
            // and handling an event fails.
            Assert.Empty(refused.GetEvents());
            Assert.False(refused.HandleEvent(new ModuleEvent { Event = "Perimeter Alarm", Description = "x" }));
            refused.Shutdown();

            // The stand-in's shipped recorder file names NVR1 with admin/admin.
            WriteAvigilonConfig(dir, "admin");
            var service = new AvigilonService();
            int changes = 0;
            service.OnStateChanged += s => changes++;
            service.Initialise(settings);
            Assert.Equal(new[] { "Perimeter Alarm", "Sensor Offline" }, service.GetEvents().OrderBy(n => n));
            // Initialise is expected to raise OnStateChanged exactly twice when sign-in succeeds.
            Assert.Equal(2, changes);
            // Event names are matched case-sensitively, so "perimeter alarm" is not handled.
            Assert.False(service.HandleEvent(new ModuleEvent { Event = "perimeter alarm", Description = "x" }));
            Assert.True(service.HandleEvent(new ModuleEvent { Event = "Sensor Offline", Description = "test trigger" }));
            Assert.Contains("NVR1\tSensor Offline\ttest trigger", File.ReadAllLines(Path.Combine(
                Path.GetDirectoryName(typeof(AvigilonService).Assembly.Location), "AvigilonDotNet.Record.txt")));
            service.Shutdown();
        }
    }
}
