/*
 * Runs a socat process that links two pseudo-terminals in a fresh temporary directory, so a
 * SerialIO opened on one link talks to one opened on the other. Each test gets its own socat
 * process and directory from the constructor, and Dispose kills the process and deletes the
 * directory. The tests cover streamed bytes and thread priorities, error reporting, and XModem
 * transfers in each variant.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

namespace CommLib.Tests
{
    /// <summary>
    /// Tests over a socat pair of pseudo-terminals
    /// </summary>
    public class SerialTests : IDisposable
    {
        private readonly string m_Dir = Directory.CreateTempSubdirectory().FullName;
        private readonly Process m_Socat;

        /// <summary>Starts socat</summary>
        public SerialTests()
        {
            m_Socat = Process.Start("socat", $"pty,raw,echo=0,link={m_Dir}/a pty,raw,echo=0,link={m_Dir}/b");
            // Blocks until socat has made link b.
            SpinWait.SpinUntil(() => File.Exists(m_Dir + "/b"));
        }

        /// <summary>Ends socat</summary>
        public void Dispose()
        {
            m_Socat.Kill();
            Directory.Delete(m_Dir, true);
        }

        private SerialIO Open(string end, ProtocolValues protocol)
        {
            // Distinct priorities let StreamCarriesBytes tell the receiving and transmitting
            // threads apart.
            SerialIO io = new SerialIO { PortName = m_Dir + end, ReceivePriority = PriorityValues.Lowest, SendPriority = PriorityValues.Highest, Protocol = protocol };
            Assert.True(io.Open());
            return io;
        }

        /// <summary>A stream reads what the other end writes, by threads at their priorities</summary>
        [Fact]
        public void StreamCarriesBytes()
        {
            ConcurrentQueue<ThreadPriority> started = new ConcurrentQueue<ThreadPriority>();
            // The change handler also runs when the execution context holding this value flows
            // into a newly started thread, such as the port threads, so the queue collects their
            // priorities.
            new AsyncLocal<bool>(e => started.Enqueue(Thread.CurrentThread.Priority)).Value = true;
            SerialStream writer = new SerialStream(Open("/a", 0));
            SerialStream reader = new SerialStream(Open("/b", 0));
            writer.Write(new byte[] { 0, 104, 105 }, 1, 2);
            writer.Write(new byte[] { 33 }, 0, 1);
            writer.Flush();
            byte[] got = new byte[4];
            // Starts at 1 so got[0] keeps its zero, which the first write skipped by offset; reads
            // loop because one read may return fewer bytes than asked.
            for (int total = 1; total < 4; )
                total += reader.Read(got, total, 4 - total);
            Assert.Equal(new byte[] { 0, 104, 105, 33 }, got);
            Assert.Contains(ThreadPriority.Lowest, started);
            Assert.Contains(ThreadPriority.Highest, started);
        }

        /// <summary>Errors 133 and 134, by exception and by event</summary>
        [Fact]
        public void ErrorsAreReported()
        {
            // A stream built without a port reports 133 by exception.
            Assert.Equal(133, Assert.Throws<CommException>(() => new SerialStream().Read(new byte[1], 0, 1)).Code);
            SerialIO io = new SerialIO { PortName = m_Dir + "/c" };
            CommException error = null;
            io.CommError += (sender, e) => error = (CommException)e.GetException();
            // No link named c exists, so Open fails and reports 134 through the event rather than
            // throwing.
            Assert.False(io.Open());
            Assert.Equal(134, error.Code);
            io.ErrorNotify = ErrorNotifyValues.ByException;
            // Open failed, so no port is set and Send now reports 133 by exception.
            Assert.Equal(133, Assert.Throws<CommException>(() => io.Send(new byte[1], 0, 1)).Code);
        }

        /// <summary>XModem: each variant carries a file</summary>
        [Theory, InlineData(ProtocolValues.XModemAuto), InlineData(ProtocolValues.XModemCheckSum), InlineData(ProtocolValues.XModemCrc), InlineData(ProtocolValues.XModem1K)]
        public void XModemCarriesFile(ProtocolValues protocol)
        {
            SerialIO sender = Open("/a", protocol), receiver = Open("/b", protocol);
            byte[] data = new byte[1300];
            Random.Shared.NextBytes(data);
            MemoryStream got = new MemoryStream();
            // Both ends block waiting for each other, so the receiver runs on another task.
            Task<bool> receiving = Task.Run(() => receiver.XModemReceive(got));
            Assert.True(sender.XModemSend(new MemoryStream(data)));
            Assert.True(receiving.Result);
            // 1300 bytes fill 11 blocks of 128 with 108 pad bytes, or 2 blocks of 1024 with 748.
            Assert.Equal(data.Concat(Enumerable.Repeat((byte)0x1A, protocol == ProtocolValues.XModem1K ? 748 : 108)), got.ToArray());
        }
    }
}
