/*
 * Tests a support library, one test class per feature: logging, network addresses, UDP and TCP
 * connections, blocking queues, the watchdog, periodic tasks, hex and byte-order encoding, locks,
 * disposal and XML configuration. Tests that involve other threads collect results in a
 * BlockingCollection and read them with Waiting.Next, which waits up to five seconds per item and
 * fails the test if nothing arrives. Where a test checks that nothing happened, it sleeps first
 * and then asserts the collection is empty. The watchdog test works on a process-wide instance, so
 * it filters on its own token and always unsubscribes its handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Module.AvigilonService;
using Module.Interface;
using Pridavan.Base.Core;
using Pridavan.Base.Logging;
using Pridavan.Base.Networking;
using Pridavan.Utility;
using Xunit;

namespace Valvoro.Tests
{
    public class LogTests
    {
        /// <summary>
        /// The log file is read straight after the calls, so the test expects each line to be
        /// written to test-log.txt before the logging call returns.
        /// </summary>
        [Fact]
        public void LOG_WritesThroughTheLogConfigInTheCurrentDirectory()
        {
            // A fresh marker per run keeps lines left in the file by earlier runs from satisfying
            // the assertions.
            string marker = Guid.NewGuid().ToString("N");
            LOG.DEBUG("below the level " + marker);
            LOG.WARN("formatted {0} {1}", marker, 42);
            LOG.ERROR("failed " + marker, new InvalidOperationException("the cause"));

            string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-log.txt"));
            // The test expects the configured level to drop DEBUG lines while keeping WARN and
            // ERROR.
            Assert.DoesNotContain("below the level " + marker, text);
            // Each expected line carries the level, then the entry assembly's file name without
            // extension, then the formatted message.
            string name = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location);
            Assert.Contains($"WARN {name} formatted {marker} 42", text);
            // An exception is expected on the line after its message, as its type name and
            // message.
            Assert.Contains($"ERROR {name} failed {marker}{Environment.NewLine}System.InvalidOperationException: the cause", text);
        }
    }

    public class NetAddressTests
    {
        [Fact]
        public void NetAddress_ParsesAddressAndPortAndFormatsThem()
        {
            var a = new NetAddress("10.1.2.3:5000");
            Assert.Equal(IPAddress.Parse("10.1.2.3"), a.Address);
            Assert.Equal(5000, a.Port);
            Assert.Equal("10.1.2.3:5000", a.ToString());

            var b = new NetAddress("10.1.2.3");
            Assert.Equal(0, b.Port);
            Assert.Equal("10.1.2.3", b.ToString());

            // More than one colon gives ArgumentException. A host name or a non-numeric port gives
            // FormatException, so no name resolution is expected.
            Assert.Throws<ArgumentException>(() => new NetAddress("1:2:3"));
            Assert.Throws<FormatException>(() => new NetAddress("host:5000"));
            Assert.Throws<FormatException>(() => new NetAddress("10.1.2.3:port"));
        }

        [Fact]
        public void NetAddress_IsBroadcastByTheLastOctetAlone()
        {
            Assert.True(NetAddress.IsBroadcast(new NetAddress("10.1.2.255")));
            Assert.True(NetAddress.IsBroadcast(new NetAddress("10.1.255.255")));
            Assert.False(NetAddress.IsBroadcast(new NetAddress("10.1.2.254")));
        }
    }

    public class ConnectionTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is released when the socket is
        /// disposed and then reused by the connections below.
        /// </summary>
        static int FreeUdpPort()
        {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        [Fact]
        public void UdpConn_SendsAndReceivesOnLoopbackUntilDisposed()
        {
            int portA = FreeUdpPort(), portB = FreeUdpPort();
            // Each connection binds its own port and sends to the other's, so the sender port seen
            // by b must be portA.
            var a = new UdpConn("a", new NetAddress("127.0.0.1", portA), new NetAddress("127.0.0.1", portB));
            var b = new UdpConn("b", new NetAddress("127.0.0.1", portB), new NetAddress("127.0.0.1", portA));
            var got = new BlockingCollection<string>();
            // The handler throws on "bad". The next assertion only passes if the connection keeps
            // receiving after a handler exception.
            b.Receive((sender, buffer, time) =>
            {
                string text = Encoding.ASCII.GetString(buffer.Data, 0, buffer.Length);
                if (text == "bad")
                    throw new FormatException(text);
                got.Add(((IPEndPoint)sender).Port + " " + text);
            });

            a.Send(Encoding.ASCII.GetBytes("bad"), 0, 3);
            // Offset 1 and count 5 of "xhellox" send only "hello".
            a.Send(Encoding.ASCII.GetBytes("xhellox"), 1, 5);
            Assert.Equal(portA + " hello", got.Next());
            // SendTo goes to the given address rather than the connection's default one.
            a.SendTo(new NetAddress("127.0.0.1", portB), Encoding.ASCII.GetBytes("again"), 0, 5);
            Assert.Equal(portA + " again", got.Next());

            // Once b is disposed, a datagram sent to its port must not reach the handler. The 500
            // ms sleep gives a late delivery time to show up.
            b.Dispose();
            a.Send(Encoding.ASCII.GetBytes("late"), 0, 4);
            Thread.Sleep(500);
            Assert.Empty(got);
            a.Dispose();
        }

        [Fact]
        public void TcpConn_ConnectsAndSendsToAnAcceptedConnection()
        {
            // Port 0 again picks a free port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var remote = new NetAddress((IPEndPoint)listener.LocalEndpoint);
            var client = new TcpConn("client", remote);
            // AcceptSocket blocks until a client connects, so the client connection must be
            // constructed first.
            var server = new TcpConn("server", listener.AcceptSocket());
            var got = new BlockingCollection<string>();
            server.Receive((sender, buffer, time) => got.Add(Encoding.ASCII.GetString(buffer.Data, 0, buffer.Length)));

            // Offset 1 and count 6 of "-status-" send "status".
            client.Send(Encoding.ASCII.GetBytes("-status-"), 1, 6);
            Assert.Equal("status", got.Next());
            var replies = new BlockingCollection<string>();
            // The client's handler is attached only after the first exchange, which shows Receive
            // can start at any time.
            client.Receive((sender, buffer, time) => replies.Add(Encoding.ASCII.GetString(buffer.Data, 0, buffer.Length)));
            server.Send(Encoding.ASCII.GetBytes("ack"), 0, 3);
            Assert.Equal("ack", replies.Next());

            client.Dispose();
            // When the client is disposed, the server's handler is expected to be called once with
            // a zero-length buffer and then never again.
            Assert.Equal("", got.Next());
            Thread.Sleep(300);
            Assert.Empty(got);
            server.Dispose();
            listener.Stop();
            // With the listener stopped, constructing a connection to the same endpoint is
            // expected to throw SocketException.
            Assert.Throws<SocketException>(() => new TcpConn("refused", remote));
        }
    }

    public class QueueTests
    {
        [Fact]
        public void BlockingQueue_WritersWaitWhileFullAndClearReleasesThem()
        {
            // Capacity 2. Remove on an empty queue returns default(int), 0, at once instead of
            // waiting.
            var q = new BlockingQueue<int>(2);
            Assert.Equal(0, q.Remove());
            q.Add(1);
            q.Add(2);
            var writer = Task.Run(() => q.Add(3));
            // The third Add must still be blocked after 300 ms because the queue is full. One
            // Remove frees a slot and lets it finish.
            Assert.False(writer.Wait(300));
            Assert.Equal(1, q.Remove());
            Assert.True(writer.Wait(5000));
            // Items leave in the order they were added.
            Assert.Equal(new[] { 2, 3 }, new[] { q.Remove(), q.Remove() });

            q.Add(4);
            q.Add(5);
            var blocked = Task.Run(() => q.Add(6));
            Assert.False(blocked.Wait(300));
            // Clear releases the blocked writer, and Count 0 afterwards shows that its item was
            // not added.
            q.Clear();
            Assert.True(blocked.Wait(5000));
            Assert.Equal(0, q.Count);
        }

        [Fact]
        public void BlockingReadQueue_ReadersWaitWhileEmptyAndAFullQueueDropsTheNewItem()
        {
            // This queue is the reverse of BlockingQueue: readers wait while it is empty, and
            // adding to a full queue drops the new item. Here "d" is dropped at capacity 2.
            var q = new BlockingReadQueue<string>(2);
            var reader = Task.Run(() => q.Remove());
            Assert.False(reader.Wait(300));
            q.Add("a");
            Assert.True(reader.Wait(5000));
            Assert.Equal("a", reader.Result);

            q.Add("b");
            q.Add("c");
            q.Add("d");
            Assert.Equal(2, q.Count);
            Assert.Equal(new[] { "b", "c" }, new[] { q.Remove(), q.Remove() });

            var waiting = Task.Run(() => q.Remove());
            Assert.False(waiting.Wait(300));
            // Clear releases a waiting reader, which gets default(string), null.
            q.Clear();
            Assert.True(waiting.Wait(5000));
            Assert.Null(waiting.Result);

            // Three readers wait and three items arrive. Each Add must wake a reader, or one stays
            // blocked with an item queued. Repeating five times gives a timing race more chances
            // to show.
            for (int i = 0; i < 5; i++)
            {
                var three = new BlockingReadQueue<string>(3);
                var readers = Enumerable.Range(0, 3).Select(_ => new Thread(() => three.Remove())).ToList();
                readers.ForEach(t => t.Start());
                // The short sleep lets the readers start waiting before the items arrive.
                Thread.Sleep(5);
                three.Add("e");
                three.Add("f");
                three.Add("g");
                Assert.True(readers.All(t => t.Join(2000)), "a reader waits with items queued");
            }
        }
    }

    public class WatchdogTests
    {
        [Fact]
        public void Watchdog_RaisesTimeoutOfAWatcherThatIsNotRefreshedUntilRemoved()
        {
            // A unique token keeps timeouts of other watchers on the shared instance out of this
            // test.
            string token = Guid.NewGuid().ToString();
            var fired = new BlockingCollection<string>();
            Action<string, string> handler = (t, info) => { if (t == token) fired.Add(info); };
            Watchdog.Instance.WatchdogTimeout += handler;
            try
            {
                Watchdog.Instance.AddWatcher(token, TimeSpan.FromMilliseconds(1500), "first");
                // Adding the same token again is expected to leave the first watcher as it was:
                // the timeout that fires carries "first", and the one-hour timeout is not used.
                Watchdog.Instance.AddWatcher(token, TimeSpan.FromHours(1), "second");
                // A refresh every 300 ms, for about three seconds, keeps the 1.5 s watcher from
                // firing.
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(300);
                    Watchdog.Instance.RefreshWatcher(token);
                }
                Assert.Empty(fired);

                // Once refreshing stops, the timeout is expected within Next's five seconds.
                Assert.Equal("first", fired.Next());
                Watchdog.Instance.RemoveWatcher(token);
                // A timeout raised while the removal was under way is drained. Only timeouts in
                // the next 1.5 s count.
                Thread.Sleep(1500);
                while (fired.TryTake(out _)) { }
                Thread.Sleep(1500);
                Assert.Empty(fired);
                // Removing a token that is already gone is expected not to throw.
                Watchdog.Instance.RemoveWatcher(token);
            }
            finally
            {
                Watchdog.Instance.WatchdogTimeout -= handler;
            }
        }
    }

    public class PeriodicTaskTests
    {
        /// <summary>
        /// The arguments are the action, the interval, the first delay, the duration and the
        /// maximum run count. Here runs are 50 ms apart, the first comes after 300 ms, and the task
        /// completes after three runs.
        /// </summary>
        [Fact]
        public void PeriodicTask_RunsUpToTheMaximumAfterTheFirstDelay()
        {
            var watch = Stopwatch.StartNew();
            var runs = new List<long>();
            Assert.True(PeriodicTask.Start(() => { lock (runs) runs.Add(watch.ElapsedMilliseconds); }, 50, 300, Timeout.Infinite, 3).Wait(5000));
            Assert.Equal(3, runs.Count);
            Assert.True(runs[0] >= 300, "first run at " + runs[0]);

            int once = 0, never = 0;
            // With the defaults the action runs once. A maximum of 0 completes the task without
            // ever running the action.
            Assert.True(PeriodicTask.Start(() => Interlocked.Increment(ref once)).Wait(5000));
            Assert.True(PeriodicTask.Start(() => Interlocked.Increment(ref never), 50, 0, Timeout.Infinite, 0).Wait(5000));
            Assert.Equal(1, once);
            Assert.Equal(0, never);
        }

        [Fact]
        public void PeriodicTask_StopsAfterItsDurationOrWhenCancelled()
        {
            int runs = 0;
            // A 100 ms interval with no first delay, over 350 ms, gives runs near 0, 100, 200 and
            // 300 ms, so about four. The range 3 to 5 allows for timing.
            Assert.True(PeriodicTask.Start(() => Interlocked.Increment(ref runs), 100, 0, 350).Wait(5000));
            Assert.InRange(runs, 3, 5);

            int cancelled = 0;
            var cancel = new CancellationTokenSource();
            // With -1 as the count and an infinite duration, cancelling the token is what ends the
            // task here. Wait then throws, and the task ends as cancelled.
            Task task = PeriodicTask.Start(() => Interlocked.Increment(ref cancelled), 50, 0, Timeout.Infinite, -1, false, cancel.Token);
            Thread.Sleep(300);
            cancel.Cancel();
            Assert.ThrowsAny<Exception>(() => task.Wait(5000));
            Assert.True(task.IsCanceled);
            // No run may start after cancellation: the count must stay the same for the next 200
            // ms.
            int after = cancelled;
            Thread.Sleep(200);
            Assert.True(after > 0);
            Assert.Equal(after, cancelled);
        }
    }

    public class ByteTests
    {
        [Fact]
        public void HexEncoding_ConvertsBytesToTextAndBack()
        {
            var bytes = new byte[] { 0x1A, 0xFF, 0x03 };
            // GetString gives lower-case digits and ToString upper-case.
            Assert.Equal("1aff03", HexEncoding.GetString(bytes));
            Assert.Equal("1AFF03", HexEncoding.ToString(bytes));

            // Characters other than hex digits are skipped, and a lone final digit makes no byte.
            // For "1a-FF-3", the two dashes and the trailing 3 make discarded 3.
            Assert.Equal(new byte[] { 0x1A, 0xFF }, HexEncoding.GetBytes("1a-FF-3", out int discarded));
            Assert.Equal(3, discarded);
            // In "1A-F" the lone F makes no byte, so the count is 1.
            Assert.Equal(1, HexEncoding.GetByteCount("1A-F"));
            Assert.Equal(2, HexEncoding.GetByteCount("1A FF"));

            // Only hex digits pass. The empty string passes, and a space or a "G" fails.
            Assert.True(HexEncoding.CheckFormat("09afAF"));
            Assert.True(HexEncoding.CheckFormat(""));
            Assert.False(HexEncoding.CheckFormat("1A FF"));
            Assert.False(HexEncoding.CheckFormat("1G"));
        }

        /// <summary>
        /// Small has a one-byte underlying type and Large a four-byte one. The test expects enums
        /// to be written with the size of their underlying type.
        /// </summary>
        enum Small : byte { A = 7 }
        enum Large { B = 0x01020304 }

        [Fact]
        public void NetworkWriterAndReader_KeepValuesInEitherByteOrder()
        {
            foreach (Endian order in new[] { Endian.Big, Endian.Little })
            {
                var w = new NetworkWriter(order);
                w.Write<int>(258);
                w.Write<ushort>(0xABCD);
                w.Write(Small.A);
                w.Write(Large.B);
                w.Write(new byte[] { 9, 8, 7 }, 1, 2);
                w.Write(true);
                w.Write('A');
                byte[] buf = w.GetBuffer();
                // Int 258 is 0x00000102, so big-endian gives 0,0,1,2 and little-endian the
                // reverse.
                Assert.Equal(order == Endian.Big ? new byte[] { 0, 0, 1, 2 } : new byte[] { 2, 1, 0, 0 }, buf.Take(4));
                // The int takes bytes 0–3, the ushort 4–5 and Small byte 6, so Large fills 7–10.
                Assert.Equal(order == Endian.Big ? new byte[] { 1, 2, 3, 4 } : new byte[] { 4, 3, 2, 1 }, buf.Skip(7).Take(4));

                var r = new NetworkReader(buf, order);
                Assert.Equal(258, r.Read<int>());
                Assert.Equal(0xABCD, r.Read<ushort>());
                Assert.Equal(Small.A, r.Read<Small>());
                Assert.Equal(Large.B, r.Read<Large>());
                Assert.Equal(new byte[] { 8, 7 }, r.Read(2));
                Assert.True(r.Read<bool>());
                Assert.Equal('A', r.Read<char>());
                // The layout continues with bytes 11–12 (8, 7), the bool at 13 and the char at
                // 14–15, 16 bytes in all. Reading past the end throws, and Index stays at 16.
                Assert.Throws<ArgumentException>(() => r.Read(1));
                Assert.Equal(16, r.Index);
            }
        }

        [Fact]
        public void NetworkWriterAndReader_PadAndChecksum()
        {
            var w = new NetworkWriter(Endian.Big);
            w.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 });
            // Padding fills up to the next multiple of 8: ten bytes become 16, with 0xEE from
            // index 10. Calling it again at 16 adds nothing.
            w.WritePadding(8, 0xEE);
            Assert.Equal(16, w.GetBuffer().Length);
            Assert.Equal(0xEE, w.GetBuffer()[10]);
            w.WritePadding(8, 0xEE);
            Assert.Equal(16, w.GetBuffer().Length);

            int sum = 0;
            // The writer's Checksum takes a start and a count: start 2 and count 3 cover the
            // values 3, 4 and 5.
            w.Checksum(2, 3, b => sum += b);
            Assert.Equal(3 + 4 + 5, sum);

            var r = new NetworkReader(w.GetBuffer(), Endian.Big);
            r.Read(4);
            sum = 0;
            // Without a range, the reader sums the bytes already read. After Read(4) those are
            // bytes 0–3.
            r.Checksum(b => sum += b);
            Assert.Equal(1 + 2 + 3 + 4, sum);
            sum = 0;
            // The reader's second argument is an end index, exclusive: 2 to 6 sums bytes 2–5,
            // which is 18. As a count it would have summed six bytes.
            r.Checksum(2, 6, b => sum += b);
            Assert.Equal(3 + 4 + 5 + 6, sum);
            // Reset moves the index back to 0, so the next Read returns the first byte, 1.
            r.Reset();
            Assert.Equal(1, r.Read());
        }
    }

    public class LockTests
    {
        [Fact]
        public void SafeLock_IsReentrantAndTimesOutForAnotherThread()
        {
            // Entering twice on one thread must not block. Each Enter returns a disposable that
            // releases one level.
            var sl = new SafeLock();
            using (sl.Enter())
            using (sl.Enter())
            {
                // Exiting from a thread that does not own the lock throws, and entering from
                // another thread times out after SafeLock.Timeout. The elapsed check allows one
                // second under it.
                Assert.Equal("Need to own the lock to release it.", OnOtherThread(() => sl.Exit()));
                var watch = Stopwatch.StartNew();
                Assert.Equal("Timeout obtaining lock", OnOtherThread(() => sl.Enter()));
                Assert.True(watch.Elapsed >= SafeLock.Timeout - TimeSpan.FromSeconds(1));
            }
            // After both levels are released, another thread enters without an exception, so the
            // helper returns null.
            Assert.Null(OnOtherThread(() => sl.Enter().Dispose()));
        }

        /// <summary>
        /// Runs the action on a new thread, waits for it and returns the exception message, or null
        /// if none was thrown.
        /// </summary>
        static string OnOtherThread(Action action)
        {
            string error = null;
            var thread = new Thread(() => { try { action(); } catch (Exception e) { error = e.Message; } });
            thread.Start();
            thread.Join();
            return error;
        }

        class Counted : BaseDisposable
        {
            public int Calls;
            public bool Fail;
            /// <summary>
            /// Calling Dispose() from inside Dispose(bool) checks that the base class does not run
            /// the override again while a disposal is under way.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                Calls++;
                Dispose();
                if (Fail)
                    throw new InvalidOperationException();
            }
        }

        [Fact]
        public void BaseDisposable_RunsDisposeOnce()
        {
            var ok = new Counted();
            ok.Dispose();
            ok.Dispose();
            Assert.Equal(1, ok.Calls);
            Assert.True(ok.IsDisposed);

            // When the override throws, the exception reaches the caller and a second Dispose does
            // not retry. The object stays disposing and never becomes disposed.
            var failing = new Counted { Fail = true };
            Assert.Throws<InvalidOperationException>(() => failing.Dispose());
            failing.Dispose();
            Assert.Equal(1, failing.Calls);
            Assert.False(failing.IsDisposed);
            Assert.True(failing.IsDisposing);
        }
    }

    public class ModuleConfigTests
    {
        [Fact]
        public void ModuleConfig_SavesAndLoadsSettingsAsXml()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The password text is stored and read back as given, so Save and Load do not change
            // it.
            Assert.True(ModuleConfig.Save(file, new AvigilonConfig { NvrName = "N", Username = "u", Password = "cA==" }));
            var loaded = ModuleConfig.Load<AvigilonConfig>(file);
            Assert.Equal(new[] { "N", "u", "cA==" }, new[] { loaded.NvrName, loaded.Username, loaded.Password });

            File.WriteAllText(file, "<AvigilonConfig><NvrName>");
            // Truncated XML and a missing file both give a plain Exception with the same message.
            // Saving into a folder that does not exist returns false instead of throwing.
            Assert.Equal("Error loading configuration!", Assert.Throws<Exception>(() => ModuleConfig.Load<AvigilonConfig>(file)).Message);
            Assert.Equal("Error loading configuration!", Assert.Throws<Exception>(() => ModuleConfig.Load<AvigilonConfig>(file + ".missing")).Message);
            Assert.False(ModuleConfig.Save(Path.Combine(file + ".missing", "x.xml"), new AvigilonConfig()));
            File.Delete(file);
        }
    }

    static class Waiting
    {
        /// <summary>
        /// Takes the next item within five seconds or fails the test with "nothing came".
        /// </summary>
        public static T Next<T>(this BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out T item, 5000), "nothing came");
            return item;
        }
    }
}
