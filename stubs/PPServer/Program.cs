// Plain stand-in for the PP server that commands the display: listens on 127.0.0.1:5555, talks to the newest
// device that links to it and prints what it sends. Each typed line goes out as a command padded to 20 bytes;
// "UCIM=X FILE" and "UCVI=X FILE" send the file's length and then its bytes. ALIVE goes out every second,
// but not during an upload nor between an image's bytes and the device's answer.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

var gate = new object();
Socket device = null;
var waiting = false;
var answered = 0;
var listener = new TcpListener(IPAddress.Loopback, 5555);
listener.Start();
Console.WriteLine("PP server stand-in on 127.0.0.1:5555");
new Thread(() =>
{
    while (true)
    {
        var socket = listener.AcceptSocket();
        lock (gate) (device, waiting) = (socket, false);
        Console.WriteLine("device linked");
        new Thread(() => Read(socket)) { IsBackground = true }.Start();
    }
}) { IsBackground = true }.Start();
using var alive = new Timer(_ => { lock (gate) if (!waiting) Send(Pad("ALIVE")); }, null, 1000, 1000);

for (string line; (line = Console.ReadLine()) != null;)
{
    var words = line.Split(' ', 2);
    var upload = words.Length == 2 && (words[0].StartsWith("UCIM=") || words[0].StartsWith("UCVI="));
    var command = upload ? words[0] : line;
    if (device == null) Console.WriteLine("no device linked");
    else if (command.Length > 20 || upload && command.Length != 6) Console.WriteLine("a command is at most 20 bytes; an upload is UCIM=X FILE or UCVI=X FILE");
    else if (!upload) lock (gate) Send(Pad(command));
    else if (!File.Exists(words[1])) Console.WriteLine("no file " + words[1]);
    else
    {
        var bytes = File.ReadAllBytes(words[1]);
        var answers = answered;
        lock (gate)
        {
            waiting = true;
            Send(Pad(command + bytes.Length.ToString("D10")));
        }
        Thread.Sleep(500); // the device answers a bad slot or length at once, and then wants no bytes
        lock (gate)
        {
            var wanted = answered == answers;
            if (wanted) Send(bytes);
            waiting = wanted && command.StartsWith("UCIM=");
        }
    }
}

static byte[] Pad(string command) => Encoding.ASCII.GetBytes(command.PadRight(20));

void Send(byte[] bytes)
{
    try { device?.Send(bytes); }
    catch (SocketException e) { Console.WriteLine("send failed: " + e.Message); device = null; }
}

void Read(Socket socket)
{
    var buffer = new byte[4096];
    try
    {
        for (int n; (n = socket.Receive(buffer)) > 0;)
        {
            lock (gate) if (socket == device) (waiting, answered) = (false, answered + 1);
            Console.WriteLine("device: " + Encoding.ASCII.GetString(buffer, 0, n));
        }
    }
    catch (SocketException) { }
    Console.WriteLine("device dropped");
}
