// The scene that example/ builds, in a fresh DATA folder whose ip.txt points at a TcpListener on 127.0.0.1:5555
// that plays the PP server.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Rig : IDisposable
{
    public readonly string Data = Directory.CreateTempSubdirectory().FullName;
    public readonly TcpListener Server = new(IPAddress.Loopback, 5555);
    public Scene S;
    public Socket Device;

    public Rig() => File.WriteAllText(Data + "/ip.txt", "127.0.0.1\n");

    public Scene Build() { S?.Send("OnApplicationQuit"); return S = Scene.Build(Data); }

    // Builds the scene and answers its link; returns the announce.
    public string Start()
    {
        Build();
        Server.Start();
        return Link();
    }

    public string Link()
    {
        Assert.True(Until(Server.Pending, 6000), "no link");
        Device = Server.AcceptSocket();
        return Read();
    }

    // Runs frames until done, at most ms long.
    public bool Until(Func<bool> done, int ms = 3000)
    {
        for (var end = Environment.TickCount + ms; !done(); Thread.Sleep(5))
        {
            if (Environment.TickCount > end) return false;
            S.Frame();
        }
        return true;
    }

    public void Send(string command) => Device.Send(Encoding.ASCII.GetBytes(command.PadRight(20)));

    public string Read()
    {
        Assert.True(Until(() => Device.Available > 0), "no answer");
        var answer = new byte[Device.Available];
        Device.Receive(answer);
        return Encoding.ASCII.GetString(answer);
    }

    public string Ask(string command)
    {
        Send(command);
        return Read();
    }

    public string Upload(string command, byte[] bytes)
    {
        Send(command + bytes.Length.ToString("D10"));
        Device.Send(bytes);
        return Read();
    }

    public void Dispose()
    {
        S?.Send("OnApplicationQuit");
        Device?.Close();
        Server.Stop();
    }
}
