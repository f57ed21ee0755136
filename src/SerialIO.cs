/*
 * Wraps a SerialPort so that one background thread keeps reading into a shared receive list and
 * another drains a shared send list to the port, so callers queue and take bytes without touching
 * the port themselves. The lists are only changed under one lock, through Change, which pulses the
 * waiters in Receive, FlushComm and the writer thread. Open must succeed before Send or Receive do
 * anything; otherwise they report error 133 by exception or event. XModemSend and XModemReceive
 * run XModem file transfers over Send and Receive, with 128- or 1024-byte blocks checked by a sum
 * or CRC-16.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Ports = System.IO.Ports;

namespace CommLib
{
    /// <summary>
    /// Serial port with a receiving and a transmitting thread
    /// </summary>
    public class SerialIO
    {
        /// <summary>
        /// Indexed by the integer value of StopBits, so 0, 1 and 2 give one, one and a half and two
        /// stop bits.
        /// </summary>
        private static readonly Ports.StopBits[] m_StopBits = { Ports.StopBits.One, Ports.StopBits.OnePointFive, Ports.StopBits.Two };
        /// <summary>
        /// Guards both byte lists and is the monitor that Change pulses and Receive, FlushComm and
        /// Write wait on.
        /// </summary>
        private readonly object m_Lock = new object();
        /// <summary>
        /// Filled by the receiving thread and emptied from the front by Receive.
        /// </summary>
        private readonly List<byte> m_Received = new List<byte>();
        private readonly List<byte> m_Sending = new List<byte>();
        /// <summary>
        /// Null until Open succeeds and again after Close; the writer thread stops waiting once
        /// this no longer matches its own port.
        /// </summary>
        private SerialPort m_Port;
        /// <summary>
        /// XModem control bytes; C is the receiver's request for CRC-checked blocks.
        /// </summary>
        private const byte SOH = 1, STX = 2, EOT = 4, ACK = 6, NAK = 21, CAN = 24, C = (byte)'C';

        /// <summary>Port name</summary>
        public string PortName { get; set; }

        /// <summary>Baud rate</summary>
        public BaudRateValues BaudRate { get; set; } = BaudRateValues.Baud9600;

        /// <summary>Data bits</summary>
        public ByteSizeValues ByteSize { get; set; } = ByteSizeValues.EightBits;

        /// <summary>Parity</summary>
        public ParityValues Parity { get; set; }

        /// <summary>Stop bits</summary>
        public StopBitsValues StopBits { get; set; }

        /// <summary>Flow control</summary>
        public FlowControlValues FlowControl { get; set; }

        /// <summary>Whether errors are thrown or raised</summary>
        public ErrorNotifyValues ErrorNotify { get; set; }

        /// <summary>Priority of the receiving thread</summary>
        public PriorityValues ReceivePriority { get; set; } = PriorityValues.Normal;

        /// <summary>Priority of the transmitting thread</summary>
        public PriorityValues SendPriority { get; set; } = PriorityValues.Normal;

        /// <summary>XModem variant</summary>
        public ProtocolValues Protocol { get; set; }

        /// <summary>Raised with errors when ErrorNotify is ByEvent</summary>
        public event ErrorEventHandler CommError;

        /// <summary>Opens the port and starts both threads</summary>
        public bool Open()
        {
            try
            {
                // The baud rate is the enum name after its first four characters, so Baud9600
                // gives 9600; data bits are the enum value plus 7.
                SerialPort port = new SerialPort(PortName, int.Parse(BaudRate.ToString().Substring(4)), (Ports.Parity)Parity, 7 + (int)ByteSize, m_StopBits[(int)StopBits]) { Handshake = (Handshake)FlowControl };
                port.Open();
                m_Port = port;
                // One buffer is reused by every read; the range copies just the count bytes read
                // into the list.
                byte[] buf = new byte[4096];
                Start(() =>
                {
                    int count = port.Read(buf, 0, buf.Length);
                    Change(() => m_Received.AddRange(buf[..count]));
                }, ReceivePriority);
                Start(() => Write(port), SendPriority);
                return true;
            }
            catch (Exception e)
            {
                // Any failure to build or open the port becomes error 134 with the exception's
                // HResult as detail, returning false when errors go by event.
                return Error(134, e.HResult);
            }
        }

        /// <summary>Closes the port, which ends both threads</summary>
        public void Close()
        {
            // Pulsing after the port is cleared wakes the writer thread and any FlushComm waiter;
            // a thread whose port call then throws runs Close again, which finds null.
            Change(() =>
            {
                m_Port?.Close();
                m_Port = null;
            });
        }

        /// <summary>Queues bytes for the transmitting thread</summary>
        public void Send(byte[] buf, int offset, int size)
        {
            // The range copies the bytes, so the caller may reuse buf at once.
            if (!NotOpen())
                Change(() => m_Sending.AddRange(buf[offset..(offset + size)]));
        }

        /// <summary>Waits up to 10 s for bytes and moves up to size of them into data</summary>
        public int Receive(byte[] data, int offset, int size)
        {
            lock (m_Lock)
            {
                if (NotOpen())
                    return 0;
                // Monitor.Wait returns false only after 10 s pass without a pulse, and any pulse,
                // even one adding no bytes, restarts the wait; after a timeout count below is 0.
                while (m_Received.Count == 0 && Monitor.Wait(m_Lock, 10000))
                {
                }
                int count = Math.Min(size, m_Received.Count);
                m_Received.CopyTo(0, data, offset, count);
                m_Received.RemoveRange(0, count);
                return count;
            }
        }

        /// <summary>Waits until the queued bytes are written</summary>
        public void FlushComm(int queue)
        {
            lock (m_Lock)
            {
                // Write removes bytes only after the port has taken them, so an empty list means
                // all were written; Close also ends the wait.
                while (!NotOpen() && m_Sending.Count > 0)
                    Monitor.Wait(m_Lock);
            }
        }

        /// <summary>Sends src by XModem</summary>
        public bool XModemSend(Stream src)
        {
            int c = 0, num = 0, length = 0;
            // Up to six reads, each waiting up to 10 s, for the receiver's C or NAK; any other
            // byte is skipped.
            for (int wait = 0; wait < 6 && c != C && c != NAK; wait++)
                c = ReceiveByte();
            // XModemAuto uses CRC only if the receiver asked with C; every variant other than
            // XModemCheckSum always uses CRC.
            bool crc = Protocol == ProtocolValues.XModemAuto ? c == C : Protocol != ProtocolValues.XModemCheckSum;
            int size = Protocol == ProtocolValues.XModem1K ? 1024 : 128;
            // Three header bytes, the data and up to two check bytes.
            byte[] block = new byte[size + 5];
            // A pretended ACK makes the loop build the first block; with no start byte c becomes
            // -1, the loop is skipped and error 135 follows.
            c = c == C || c == NAK ? ACK : -1;
            // Runs while the last reply is ACK, or NAK for up to ten resends of one block; CAN or
            // a timeout ends it.
            for (int tries = 0; c == ACK || c == NAK && ++tries <= 10; )
            {
                // block[0] is EOT only after the end marker went out, so this ACK ends the
                // transfer.
                if (c == ACK && block[0] == EOT)
                    return true;
                if (c == ACK)
                {
                    // Fewer than size bytes come back only at the end of src, and the rest is
                    // padded with 0x1A, so 1300 bytes in 128-byte blocks become 11 blocks with 108
                    // pad bytes.
                    int count = src.ReadAtLeast(new Span<byte>(block, 3, size), size, false);
                    Array.Fill(block, (byte)0x1A, count + 3, size - count);
                    block[0] = count == 0 ? EOT : size == 128 ? SOH : STX;
                    // Block numbers start at 1 and wrap from 255 to 0; the next byte is their
                    // complement.
                    block[1] = (byte)++num;
                    block[2] = (byte)~num;
                    int check = Check(block, size, crc);
                    // With CRC the high byte goes first; a checksum is the one byte at size + 3,
                    // and the byte at size + 4 is not sent since length stops before it.
                    block[size + 3] = (byte)(crc ? check >> 8 : check);
                    block[size + 4] = (byte)check;
                    // EOT goes out as a lone byte; a 128-byte CRC block is 133 bytes, a checksum
                    // one 132.
                    length = count == 0 ? 1 : size + (crc ? 5 : 4);
                    tries = 0;
                }
                Send(block, 0, length);
                // Bytes other than ACK, NAK and CAN are skipped; -1 means 10 s passed with
                // nothing.
                do
                    c = ReceiveByte();
                while (c >= 0 && c != ACK && c != NAK && c != CAN);
            }
            return Error(135, num);
        }

        /// <summary>Receives by XModem into dst</summary>
        public bool XModemReceive(Stream dst)
        {
            bool crc = Protocol != ProtocolValues.XModemCheckSum;
            // Room for the largest block: 3 header bytes, 1024 data bytes and 2 CRC bytes.
            byte[] block = new byte[1029];
            byte reply = crc ? C : NAK;
            int num = 1;
            for (int errors = 0, c = 0; errors < 10 && c != CAN; )
            {
                // Each pass answers the previous block, starting with the C or NAK that asks the
                // sender to begin.
                Send(new[] { reply }, 0, 1);
                c = ReceiveByte();
                int size = c == STX ? 1024 : 128;
                if (c == EOT)
                {
                    Send(new[] { ACK }, 0, 1);
                    // Waits until the final ACK has been written, so the port can be closed right
                    // after returning.
                    FlushComm(0);
                    return true;
                }
                // Number, complement, data and check are read from index 1, giving the sender's
                // layout with data at index 3.
                bool good = (c == SOH || c == STX) && ReceiveAll(block, 1, size + (crc ? 4 : 3)) && block[1] == (byte)~block[2]
                    && Check(block, size, crc) == (crc ? block[size + 3] << 8 | block[size + 4] : block[size + 3]);
                if (good && block[1] == (byte)num)
                {
                    dst.Write(block, 3, size);
                    num++;
                }
                // A good repeat of the block just accepted, resent after a lost ACK, is ACKed
                // again without being written; anything else counts towards ten errors in a row.
                errors = good && block[1] == (byte)(num - 1) ? 0 : errors + 1;
                // After three timeouts waiting for the first block, XModemAuto stops asking with C
                // and asks with NAK for checksum blocks.
                if (num == 1 && c < 0 && errors == 3 && Protocol == ProtocolValues.XModemAuto)
                    crc = false;
                reply = errors == 0 ? ACK : num == 1 && c < 0 && crc ? C : NAK;
            }
            return Error(135, num);
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and start value 0, or a sum modulo 256, over the data
        /// bytes after the header; bits shifted past bit 15 are masked only at the end, which
        /// cannot change the low 16 bits since shifts only move left.
        /// </summary>
        private static int Check(byte[] block, int size, bool crc)
        {
            int sum = 0;
            for (int i = 3; i < size + 3; i++)
            {
                sum = crc ? sum ^ block[i] << 8 : sum + block[i];
                for (int bit = 0; crc && bit < 8; bit++)
                    sum = (sum & 0x8000) != 0 ? sum << 1 ^ 0x1021 : sum << 1;
            }
            return sum & (crc ? 0xFFFF : 0xFF);
        }

        private int ReceiveByte()
        {
            byte[] buf = new byte[1];
            // -1 stands for no byte, after a timeout or with no port, and no byte value can equal
            // it.
            return Receive(buf, 0, 1) == 1 ? buf[0] : -1;
        }

        private bool ReceiveAll(byte[] buf, int offset, int size)
        {
            // count starts at 1 only to enter the loop; a 0 from Receive stops it short and gives
            // false.
            for (int count = 1; size > 0 && count > 0; offset += count, size -= count)
                count = Receive(buf, offset, size);
            return size == 0;
        }

        private void Start(Action step, PriorityValues priority)
        {
            // Background threads do not keep the process alive; the step repeats until it throws,
            // and any exception closes the port.
            new Thread(() =>
            {
                try
                {
                    while (true)
                        step();
                }
                catch (Exception)
                {
                    Close();
                }
            }) { IsBackground = true, Priority = (ThreadPriority)priority }.Start();
        }

        private void Change(Action change)
        {
            lock (m_Lock)
            {
                change();
                // PulseAll under the lock wakes every waiter to recheck its condition after the
                // change.
                Monitor.PulseAll(m_Lock);
            }
        }

        private void Write(SerialPort port)
        {
            byte[] buf;
            lock (m_Lock)
            {
                // Also wakes when Close or another Open replaces the port, so this thread stops
                // waiting on a port that is gone.
                while (m_Sending.Count == 0 && m_Port == port)
                    Monitor.Wait(m_Lock);
                buf = m_Sending.ToArray();
            }
            // Written outside the lock so Send and Receive are not held up; only the bytes taken
            // are removed, since more may be queued meanwhile.
            port.Write(buf, 0, buf.Length);
            Change(() => m_Sending.RemoveRange(0, buf.Length));
        }

        private bool NotOpen()
        {
            // Without a port, Error either throws or raises the event and returns false, so
            // NotOpen then returns true.
            return m_Port == null && !Error(133, 0);
        }

        private bool Error(int code, int detail)
        {
            CommException e = new CommException(code, detail);
            if (ErrorNotify == ErrorNotifyValues.ByException)
                throw e;
            CommError?.Invoke(this, new ErrorEventArgs(e));
            return false;
        }
    } //-- class SerialIO
}
