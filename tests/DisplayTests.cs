// The display client's jobs, each run as the PP server commands it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class DisplayTests
{
    // A 2x3 PNG.
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAADCAIAAAA2iEnWAAAAD0lEQVR42mNg+M8AQigUAD7WBfth7j/dAAAAAElFTkSuQmCC");

    [Fact]
    public void Link_AnnouncesItsIdWithoutHoldingUpFramesKeepsTheLinkWhileAliveComesAndLinksAgainAfterSilenceOrADrop()
    {
        using var r = new Rig();
        File.WriteAllText(r.Data + "/id.txt", "P7");
        var announce = "OK:smallpp [P7] V" + Application.version;
        r.Server.Start(0);
        using var queued = new TcpClient();
        queued.Connect(IPAddress.Loopback, 5555); // the server's queue is full: the device's link waits
        r.Build();
        // A second later the queued connection is taken and closed, freeing the queue so the
        // device's connect can finish.
        var freed = Task.Delay(1000).ContinueWith(_ => r.Server.AcceptSocket().Close());
        var start = Environment.TickCount;
        r.S.Frame();
        // The frame must return within 500 ms while the device's connect is still held up.
        Assert.InRange(Environment.TickCount - start, 0, 500);
        freed.Wait();
        Assert.Equal(announce, r.Link());
        for (var i = 0; i < 5; i++)
        {
            // An ALIVE every second for five seconds keeps the device from linking again.
            r.Send("ALIVE");
            r.Until(() => false, 1000);
        }
        Assert.False(r.Server.Pending());
        // After the ALIVEs stop, silence alone makes the device link again and announce itself
        // within Link's 6 s wait.
        Assert.Equal(announce, r.Link());
        r.Device.Close();
        // A closed socket also brings a new link.
        Assert.Equal(announce, r.Link());
    }

    [Fact]
    public void Color_ShowsThePanelWithTheLowByteAsRed()
    {
        using var r = new Rig();
        r.Start();
        // The six hex digits are read with the low byte as red: 0000FF gives red 255/255 = 1, and
        // green and blue 0.
        Assert.Equal("OK:SHOWCOLOR", r.Ask("COLOR0000FF"));
        Assert.True(r.S.link.img.gameObject.activeSelf);
        Assert.Equal(new Color(1, 0, 0), r.S.link.img.color);
    }

    [Fact]
    public void PictureUpload_WritesTheSlotsFileAndRefusesABadSlotOrNoLengthOrAStalledUpload()
    {
        using var r = new Rig();
        var announce = r.Start();
        r.Send("UCIM=B" + Png.Length.ToString("D10"));
        r.Device.Send(Png);
        // Sent straight after the picture's bytes. The device takes exactly the announced length,
        // reads the rest as the next command and answers it after OK:UCIM.
        r.Send("COLOR0000FF");
        Assert.Equal("OK:UCIM", r.Read());
        Assert.Equal("OK:SHOWCOLOR", r.Read());
        // Slot B is stored as 1.bin; slot C of a video is stored as 2.mp4.
        Assert.Equal(Png, File.ReadAllBytes(r.Data + "/1.bin"));
        // The announced length of 100 is never filled, so the upload stalls and the device drops
        // the link and announces itself again.
        r.Send("UCIM=C0000000100");
        r.Device.Send(Png);
        Assert.Equal(announce, r.Link());
        Assert.Equal("OK:SHOWCOLOR", r.Ask("COLOR0000FF"));
        // Q is outside the slots and a length of zero is refused; each gets an error, and no bytes
        // are expected after it.
        Assert.Equal("ERR:UCIM:BAD IMG NUM", r.Ask("UCIM=Q0000000073"));
        Assert.Equal("ERR:UCIM:NULL LENGTH", r.Ask("UCIM=C0000000000"));
    }

    [Fact]
    public void PictureShow_ShowsTheSlotTurningAndRefusesABadSlot()
    {
        using var r = new Rig();
        r.Start();
        // Uploaded as b and shown as B, so the slot letter is read in either case.
        r.Upload("UCIM=b", Png);
        var picture = r.S.link.img2;
        // The number after the slot is degrees per frame: four frames at 2.5 turn the picture 10
        // degrees.
        Assert.Equal("OK:DCIM", r.Ask("DCIMB2.5"));
        Assert.True(picture.gameObject.activeSelf);
        Assert.Equal((2, 3), (picture.sprite.texture.width, picture.sprite.texture.height));
        var angle = picture.transform.angle;
        for (var i = 0; i < 4; i++) r.S.Frame();
        Assert.Equal(angle + 10, picture.transform.angle, 3);
        // IMG1 leaves the shown picture turning 1 degree per frame.
        Assert.Equal("OK:IMG", r.Ask("IMG1"));
        angle = picture.transform.angle;
        r.S.Frame();
        Assert.Equal(angle + 1, picture.transform.angle, 3);
        Assert.Equal("ERR:DCIM:BAD IMG NUM", r.Ask("DCIMQ"));
    }

    [Fact]
    public void VideoUpload_WritesExactlyTheBytesThatComeInPiecesAndRefusesABadSlotOrNoLengthOrADroppedUpload()
    {
        using var r = new Rig();
        var announce = r.Start();
        var video = Encoding.ASCII.GetBytes("the bytes of a video, sent in two pieces");
        r.Send("UCVI=C" + video.Length.ToString("D10"));
        // Fifteen bytes go now and the rest 300 ms later, followed by a padded COLOR command. The
        // file must hold only the video's bytes, and the command must still run.
        r.Device.Send(video[..15]);
        Task.Delay(300).ContinueWith(_ => r.Device.Send([.. video[15..], .. Encoding.ASCII.GetBytes("COLOR0000FF".PadRight(20))]));
        Assert.Equal("OK:SHOWCOLOR", r.Read());
        Assert.Equal(video, File.ReadAllBytes(r.Data + "/2.mp4"));
        // Closing the socket before the 100 announced bytes arrive drops the upload, and the
        // device links again.
        r.Send("UCVI=D0000000100");
        r.Device.Send(video);
        r.Device.Close();
        Assert.Equal(announce, r.Link());
        Assert.Equal("OK:SHOWCOLOR", r.Ask("COLOR0000FF"));
        Assert.Equal("ERR:UCVI:BAD VIDEO NUM", r.Ask("UCVI=R0000000005"));
        Assert.Equal("ERR:UCVI:NULL LENGTH", r.Ask("UCVI=C0000000000"));
    }

    [Fact]
    public void VideoPlay_PlaysTheSlotsFileThenStopHidesThePicturesAndPlayGoesOn()
    {
        using var r = new Rig();
        r.Start();
        var link = r.S.link;
        // Shows a picture first, so the test can see DCVI hide it.
        r.Ask("DCIMA");
        Assert.Equal("OK:DCVI", r.Ask("DCVIC"));
        // Slot C plays DATA/2.mp4, the file the video upload writes.
        Assert.Equal(r.Data + "/2.mp4", link.VP.url);
        Assert.True(link.VP.isPlaying && link.VP.enabled && link.VP.gameObject.activeSelf);
        Assert.False(link.img2.gameObject.activeSelf);
        r.Ask("COLOR000000");
        Assert.Equal("OK:STOP", r.Ask("STOP"));
        // STOP stops the video and hides the colour panel that COLOR000000 showed.
        Assert.False(link.VP.isPlaying || link.img.gameObject.activeSelf);
        Assert.Equal("OK:PLAY", r.Ask("PLAY"));
        Assert.True(link.VP.isPlaying);
    }

    [Fact]
    public void Sleep_TurnsTheScreenOffLinksAgainAndTurnsItOn200FramesLater()
    {
        using var r = new Rig();
        r.Start();
        var printed = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(printed);
        try
        {
            r.Send("SLEEP");
            // The device drops the link on SLEEP and links again; Link runs frames while it waits,
            // so fewer than 200 are left to count.
            r.Link();
            // AndroidJavaClass prints each static call as class.method, so the screen calls show
            // in the captured output.
            Assert.Contains("turnonoffscreen.turnoff", printed.ToString());
            var frames = 0;
            for (; !printed.ToString().Contains("turnonoffscreen.turnon\n"); frames++) r.S.Frame();
            Assert.InRange(frames, 190, 199);
        }
        finally { Console.SetOut(stdout); }
    }

    [Fact]
    public void StartUp_BringsBackTheIdAndThePicturesOfTheLastRun()
    {
        using var r = new Rig();
        File.WriteAllText(r.Data + "/id.txt", "K1");
        r.Start();
        r.Upload("UCIM=B", Png);
        r.Device.Close();
        // Start builds a new scene on the same DATA, so the id and the uploaded picture are read
        // back from its files.
        Assert.Equal("OK:smallpp [K1] V" + Application.version, r.Start());
        Assert.Equal("OK:DCIM", r.Ask("DCIMB"));
        Assert.Equal(2, r.S.link.img2.sprite.texture.width);
    }

    [Fact]
    public void Setup_SavesANewIdAndLinksAgainButKeepsTheLinkForTheSameId()
    {
        using var r = new Rig();
        r.Start();
        r.S.Act("setup");
        Assert.True(r.S.link.setupcanvas.activeSelf);
        // With no id.txt in DATA, the field shows XX.
        Assert.Equal("XX", r.S.link.PPIPIDUI.text);
        r.S.Act("close");
        r.Until(() => false, 100);
        // Closing with the id unchanged keeps the link: no new connection comes within 100 ms.
        Assert.False(r.Server.Pending() || r.S.link.setupcanvas.activeSelf);
        r.S.Act("setup");
        r.S.Act("id NEW");
        r.S.Act("close");
        // A changed id is written to id.txt on close, and the device links again to announce it.
        Assert.Equal("NEW", File.ReadAllText(r.Data + "/id.txt"));
        Assert.Equal("OK:smallpp [NEW] V" + Application.version, r.Link());
    }

    [Fact]
    public void Brightness_SetsTheScreens()
    {
        using var r = new Rig();
        r.Build().Act("brightness 0.4");
        Assert.Equal(0.4f, UnityEngine.Screen.brightness);
    }
}
