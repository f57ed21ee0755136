/*
 * Command-line demo that opens the port named by the first argument. By the second argument it
 * then writes the third argument as text, prints received text until a read returns 0, or sends or
 * receives the file named by the third argument by XModem.
 */
#:project ../src/CommLib.csproj
using System.Text;
using CommLib;

SerialIO io = new SerialIO { PortName = args[0] };
io.CommError += (sender, e) => Console.WriteLine(e.GetException().Message);
if (args.Length > 3)
    io.Protocol = Enum.Parse<ProtocolValues>(args[3]);
if (!io.Open())
    return;
SerialStream stream = new SerialStream(io);
byte[] buf = args[1] == "write" ? Encoding.UTF8.GetBytes(args[2]) : new byte[1024];
if (args[1] == "write")
    stream.Write(buf, 0, buf.Length);
stream.Flush();
for (int n; args[1] == "read" && (n = stream.Read(buf, 0, buf.Length)) > 0; )
    Console.Write(Encoding.UTF8.GetString(buf, 0, n));
if (args[1] == "send")
    Console.WriteLine(io.XModemSend(File.OpenRead(args[2])));
if (args[1] == "receive")
    using (FileStream file = File.Create(args[2]))
        Console.WriteLine(io.XModemReceive(file));
io.Close();
