/*
 * Runs an Android display client that connects over TCP to an address read from ip.txt, announces
 * itself with an id, and then polls the socket each frame for fixed-size text commands. These
 * commands show a color, rotate a stored image, play a stored video or turn the screen off. Upload
 * commands switch Update into a receiving state in which the following bytes are an image or video
 * payload, saved under persistentDataPath and cached by slot. The connection stays up only while
 * ALIVE commands or payload bytes arrive within 4000 ms; otherwise the socket is dropped and
 * reconnection starts on the next frame. FixedUpdate applies the image rotation set by commands.
 */
using System;
using System.Net.Sockets;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class pplink : MonoBehaviour
{
    private Socket clientSocket;
    /// <summary>
    /// Non-null only while an asynchronous connect is pending; Update polls it instead of blocking
    /// the frame.
    /// </summary>
    private IAsyncResult connecting;
    public VideoPlayer VP;
	/// <summary>
	/// Degrees added to img2's z rotation on every FixedUpdate step; zero stops the rotation.
	/// </summary>
	float imgrotspeed = 1.0f;
    public Image img, img2;
	/// <summary>
	/// Accumulated rotation angle, kept between -360 and 360 by FixedUpdate.
	/// </summary>
	double imgrot = 0;
    /// <summary>
    /// Byte length of an announced image upload still to arrive; zero means no image upload is
    /// pending.
    /// </summary>
    uint waitingcimg = 0;
    /// <summary>
    /// Slot index, 0 to 15, chosen by the last DCIM or UCIM command.
    /// </summary>
    uint waitingcimgnum = 16;
    const uint nimg = 16;
	/// <summary>
	/// Sprites by slot, loaded from &lt;slot&gt;.bin files at start and replaced after each
	/// successful image upload; slots with no file stay null.
	/// </summary>
	Sprite[] sprites = new Sprite[nimg];
    /// <summary>
    /// Byte length of an announced video upload; while it is non-zero, Update does nothing but read
    /// into loadbuff.
    /// </summary>
    uint waitingcvid = 0;
    uint waitingcvidnum = 16;
    const uint nvid = 16;
    public Text debugtxt;
	string pleasedebugtext = "";
    bool connected = false;
    /// <summary>
    /// TickCount deadline in milliseconds after which the connection is treated as dead.
    /// </summary>
    int alivetimer;
    /// <summary>
    /// Holds the whole announced video, and loadpos counts the bytes copied into it so far.
    /// </summary>
    byte[] loadbuff;
    uint loadpos;
    public GameObject debugconsole;
    public RTC.UI.Themed.ThemedLogsContainer tlc;
    private bool dconsole = false;
    // Start is called before the first frame update
    void Awake() {
       // vSync is turned off because Unity ignores targetFrameRate while vSync is on; the 20 fps
       // target also sets how often Update polls the socket.
       QualitySettings.vSyncCount = 0;
       Application.targetFrameRate = 20;
       Screen.sleepTimeout = 1;
    }
    void Start()
    {
        debugconsole.SetActive(false);
        // Keeps the screen on while running, replacing the short timeout set in Awake.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        string PP_IP_ID_FILENAME = Application.persistentDataPath + "/id.txt";
        // A missing id or ip file is ignored, which leaves the defaults declared further down.
        try {
            PPIPID = System.IO.File.ReadAllText(PP_IP_ID_FILENAME);
        }
        catch (Exception) {
            ;
        }
        try {
            PPIP = System.IO.File.ReadAllText(Application.persistentDataPath + "/ip.txt").Trim();
        }
        catch (Exception) {
            ;
        }
        // Restores each image slot from its saved bytes. LoadImage resizes the 1x1 texture to the
        // decoded image, and a missing file throws, which leaves that slot null.
        for(int i=0;i<nimg;i++) {
            string fn = Application.persistentDataPath + "/"+i.ToString()+".bin";
            try {
                byte[] ba = System.IO.File.ReadAllBytes(fn);
                Texture2D t2d = new Texture2D(1,1);
                t2d.LoadImage(ba);
                Sprite ts = Sprite.Create(t2d, new Rect(0,0,t2d.width,t2d.height), new Vector2(t2d.width/2,t2d.height/2));
                sprites[i] = ts;
            }
            catch (Exception) {
                ;
            }
        }
    }
    void OnApplicationQuit() {
        clientSocket.Close();
    }
    // Update is called once per frame
    void Update()
    {
        // Down arrow clears the log view and up arrow toggles the debug console.
        if(Input.GetKeyDown(KeyCode.DownArrow)) {
            tlc.Clear();
        }
        if(Input.GetKeyDown(KeyCode.UpArrow)) {
            if(dconsole) {
                debugconsole.SetActive(false);
                dconsole = false;
            }
            else {
                debugconsole.SetActive(true);
                dconsole = true;
            }
        }
        // Countdown started by onsleep. After 200 Update frames, about 10 s at the 20 fps target,
        // the Android helper turns the screen back on.
        if(pleaseunlock>0) {
            pleaseunlock--;
            if(pleaseunlock==0) {
                AndroidJavaClass UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                _activity = UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
                _turnonoffscreen = new AndroidJavaClass("com.paradise.turnonoffscreen.turnonoffscreen");
                object[] parameters = {
                    _activity
                };
                _turnonoffscreen.CallStatic("turnon", parameters);
            }
        }
        if(!connected) {
            try {
                // Starts a non-blocking connect once, then returns every frame until it completes.
                // EndConnect throws if the connect failed, which lands in the catch and lets the
                // next frame try again.
                if(connecting == null) {
                    clientSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                    clientSocket.ReceiveBufferSize = 1048576;
                    // An unparsable address from ip.txt throws here, so the client goes on
                    // retrying every frame.
                    System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(PPIP); // PP IP
                    connecting = clientSocket.BeginConnect(ipAddress,5555,null,null);
                }
                if(!connecting.IsCompleted) return;
                clientSocket.EndConnect(connecting);
                connecting = null;
                Debug.Log("OK:smallpp ["+PPIPID+"] V"+Application.version);
                // The greeting carries the id from id.txt and the app version. Both upload states
                // are reset so that a new connection starts in command mode.
                clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK:smallpp ["+PPIPID+"] V"+Application.version));
                connected = true;
                alivetimer = Environment.TickCount+4000;
                waitingcimg = waitingcvid = 0;
            }
            catch(Exception e) {
                Debug.LogError(String.Format("Unexpected exception : {0}", e.ToString()));
                clientSocket.Close();
                connecting = null;
                connected = false;
            }
        }
        else { 	
            // No ALIVE command or payload data arrived within 4000 ms, so the socket is closed and
            // the next frame starts reconnecting.
            if(Environment.TickCount>alivetimer) {
                clientSocket.Close();
                connected = false;
                return;
            }
            // Video upload mode takes over the connection, and no commands are read until every
            // announced byte has arrived.
            if(waitingcvid>0) {
                int vidavailable = -1;
                // Available throws on a broken socket; -1 marks that case and the connection is
                // dropped.
                try { vidavailable = clientSocket.Available; }
                catch(Exception) { ; }
                if(vidavailable<0) {
                    clientSocket.Close();
                    connected = false;
                    return;
                }
                uint bytesAvailable2 = (uint)vidavailable;
                Debug.Log("bytesAvailable2="+bytesAvailable2.ToString()+" ,waitingcvid="+waitingcvid.ToString()+" ,loadpos="+loadpos.ToString());
                debugtxt.text = loadpos.ToString()+"/"+waitingcvid.ToString();
                if(bytesAvailable2>0) {
                    uint toload = bytesAvailable2;
                    // Reads no more than what is left of the announced length, so the bytes of a
                    // following command stay in the socket. Example: with 1000 announced, loadpos
                    // at 900 and 300 available, toload is 100.
                    if(bytesAvailable2 > (waitingcvid-loadpos)) toload = waitingcvid-loadpos;
                    byte[] ba2 = new byte[toload];
                    clientSocket.Receive(ba2);
                    Array.Copy(ba2,0,loadbuff,loadpos,toload);
                    loadpos += toload;
                    // Once the payload is complete it is written as <slot>.mp4, where DCVI later
                    // plays it. A write error is ignored, and the state returns to command mode.
                    if(loadpos >= waitingcvid) {
                        // make the video file
                        try {
                            string fn = Application.persistentDataPath + "/"+waitingcvidnum.ToString()+".mp4";
                            System.IO.File.WriteAllBytes(fn, loadbuff);
                        }
                        catch (Exception) { ;
                        }
                        loadbuff = null;
                        waitingcvid = 0;
                        // wait for command
                    }
                    // Any received chunk counts as a sign of life.
                    alivetimer = Environment.TickCount+4000;
                }
                return;
            }
            int available = -1;
            try { available = clientSocket.Available; }
            catch(Exception) { ; }
            if(available<0) {
                clientSocket.Close();
                connected = false;
                return;
            }
            // Image upload mode reads the payload only when all of it is available at once. Until
            // then, growth in the available count refreshes the alive timer, with loadpos holding
            // the last count seen.
            if(waitingcimg>0) {
                int imgavailable = -1;
                try { imgavailable = clientSocket.Available; }
                catch(Exception) { ; }
                if(imgavailable<0) {
                    clientSocket.Close();
                    connected = false;
                    return;
                }
                uint bytesAvailable2 = (uint)imgavailable;
                // On success the bytes are saved as <slot>.bin for the next start and the sprite
                // is cached. The server gets OK:UCIM, or an error reply if decoding failed.
                if(bytesAvailable2>=waitingcimg) {
                    byte[] ba2 = new byte[waitingcimg];
                    clientSocket.Receive(ba2);
                    waitingcimg = 0;
                    Texture2D t2d = new Texture2D(1,1);
                    bool loaded = t2d.LoadImage(ba2);
                    Sprite ts = Sprite.Create(t2d, new Rect(0,0,t2d.width,t2d.height), new Vector2(t2d.width/2,t2d.height/2));
                    if(loaded && ts != null) {
                        try {
                            string fn = Application.persistentDataPath + "/"+waitingcimgnum.ToString()+".bin";
                            System.IO.File.WriteAllBytes(fn, ba2);
                        }
                        catch (Exception) { ;
                        }
                        sprites[waitingcimgnum] = ts;
                        Debug.Log("OK:UCIM");
                        clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK:UCIM"));
                    }
                    else {
                        Debug.LogError("ERR:UCIM:CAN'T CREATE SPRITE");
                        clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("ERR:UCIM:CAN'T CREATE SPRITE"));
                    }
                }
                if(bytesAvailable2>loadpos) {
                    loadpos = bytesAvailable2;
                    alivetimer = Environment.TickCount+4000;
                }
                return;
            }
            int cmdavailable = -1;
            try { cmdavailable = clientSocket.Available; }
            catch(Exception) { ; }
            if(cmdavailable<0) {
                clientSocket.Close();
                connected = false;
                return;
            }
            // Commands are fixed 20-byte fields padded with spaces. Exact matches therefore
            // include the trailing spaces, and nothing is read until a whole field is present.
            if(cmdavailable >= 20) {
                byte[] cmdbytes = new byte[20];
                clientSocket.Receive(cmdbytes);
                string cmd = System.Text.Encoding.Default.GetString(cmdbytes);
                Debug.Log("cmd["+cmd+"]");
                debugtxt.text = cmd;
                if(cmd == "ALIVE               ") {
                    alivetimer = Environment.TickCount+4000;
                    return;
                }
                // Closes the connection before onsleep turns the screen off; reconnection resumes
                // on later frames.
                if(cmd == "SLEEP               ") {
                    clientSocket.Close();
                    connected = false;
                    onsleep();
                }
                if(cmd == "STOP                ") {
                    img.gameObject.SetActive(false);
                    img2.gameObject.SetActive(false);
                    imgrotspeed = 0.0f;
                    VP.Stop();
                    Debug.Log("OK:STOP");
                    clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK:STOP"));
                }
                if(cmd == "PLAY                ") {
                    VP.enabled = true;
                    VP.gameObject.SetActive(true);
                    VP.Play();
                    Debug.Log("OK:PLAY");
                    clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK:PLAY"));
                }
                // The hex digits after COLOR give the color with red in the lowest byte:
                // COLOR0000FF yields red 255, green 0 and blue 0. The hex style accepts the
                // trailing padding, and alpha is always 255.
                if(cmd.Length > 5 && cmd.Substring(0,5) == "COLOR") {
                    VP.enabled = false;
                    img.gameObject.SetActive(true);
                    uint iLocalColor = uint.Parse(cmd.Substring(5), System.Globalization.NumberStyles.HexNumber);
                    img.color = new Color32((byte) iLocalColor, (byte)(iLocalColor>>8), (byte)(iLocalColor>>16),255);
                    Debug.Log("OK:SHOWCOLOR");
                    clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK:SHOWCOLOR"));
                }
                // The number after IMG becomes the rotation speed in degrees per FixedUpdate step;
                // for example, IMG1.5 turns img2 1.5 degrees each step.
                if(cmd.Length > 3 && cmd.Substring(0,3) == "IMG") {
                    imgrotspeed = float.Parse(cmd.Substring(3), System.Globalization.CultureInfo.InvariantCulture);
                    VP.enabled = false;
                    img2.gameObject.SetActive(true);
                    Debug.Log("OK:IMG");
                    clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK:IMG"));
                }
                // The letter after DCIM picks the slot, case-insensitive, with A to P giving 0 to
                // 15, and the rest is the rotation speed. Example: DCIMc2 shows slot 2 turning 2
                // degrees a step. A failed speed parse gives 0, and an empty slot keeps the
                // current sprite.
                if(cmd.Length > 4 && cmd.Substring(0,4) == "DCIM") {
                    string scc = cmd.Substring(4,1).ToUpper();
                    int ic = System.Text.Encoding.ASCII.GetBytes(scc)[0]-'A';
                    if((ic < 0)||(ic >= nimg)) {
                        Debug.LogError("ERR:DCIM:BAD IMG NUM");
                        clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("ERR:DCIM:BAD IMG NUM"));
                        return;
                    }
                    float rv = 0.0f;
                    float.TryParse(cmd.Substring(5), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out rv);
                    waitingcimgnum = (uint)ic;
                    imgrotspeed = rv;
                    VP.enabled = false;
                    if(sprites[waitingcimgnum]) {
                        img2.sprite = sprites[waitingcimgnum];
                    }
                    img2.gameObject.SetActive(true);
                    Debug.Log("OK:DCIM");
                    clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK:DCIM"));
                }
                // The same letter scheme picks the video slot. The player clears any clip and is
                // then pointed at the saved <slot>.mp4 file by URL.
                if(cmd.Length > 4 && cmd.Substring(0,4) == "DCVI") {
                    string scc = cmd.Substring(4,1).ToUpper();
                    int ic = System.Text.Encoding.ASCII.GetBytes(scc)[0]-'A';
                    if((ic < 0)||(ic >= nvid)) {
                        Debug.LogError("ERR:DCVI:BAD VIDEO NUM");
                        clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("ERR:DCVI:BAD VIDEO NUM"));
                        return;
                    }
                    img2.gameObject.SetActive(false);
                    VP.enabled = false;
                    VP.clip = null;
 
                    string vid_filepath_and_filename = Application.persistentDataPath + "/"+ic.ToString()+".mp4";
                    VP.url = vid_filepath_and_filename;
                    VP.enabled = true;
                    VP.gameObject.SetActive(true);
                    VP.Play();
                    Debug.Log("OK:DCVI");
                    clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("OK:DCVI"));
                }
                // Layout is UCIM=, a slot letter, then ten decimal digits of payload length; for
                // example, UCIM=B0000012345 announces 12345 bytes for slot 1. Returning here
                // leaves the payload in the socket for image upload mode on the following frames.
                if(cmd.Length > 7 && cmd.Substring(0,5) == "UCIM=") {
                    string scc = cmd.Substring(5,1).ToUpper();
                    int ic = System.Text.Encoding.ASCII.GetBytes(scc)[0]-'A';
                    if((ic < 0)||(ic >= nimg)) {
                        Debug.LogError("ERR:UCIM:BAD IMG NUM");
                        clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("ERR:UCIM:BAD IMG NUM"));
                        return;
                    }
                    waitingcimgnum = (uint)ic;
                    uint l = uint.Parse(cmd.Substring(6,10));
                    if(l==0) {
                        Debug.LogError("ERR:UCIM:NULL LENGTH");
                        clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("ERR:UCIM:NULL LENGTH"));
                        return;
                    }
                    waitingcimg = l;
                    loadpos = 0;
                    return;
                }
                // Same layout for videos; the buffer is allocated at the full length before any
                // bytes arrive.
                if(cmd.Length > 7 && cmd.Substring(0,5) == "UCVI=") {
                    string scc = cmd.Substring(5,1).ToUpper();
                    int ic = System.Text.Encoding.ASCII.GetBytes(scc)[0]-'A';
                    if((ic < 0)||(ic >= nvid)) {
                        Debug.LogError("ERR:UCVI:BAD VIDEO NUM");
                        clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("ERR:UCVI:BAD VIDEO NUM"));
                        return;
                    }
                    waitingcvidnum = (uint)ic;
                    uint l = uint.Parse(cmd.Substring(6,10));
                    if(l==0) {
                        Debug.LogError("ERR:UCVI:NULL LENGTH");
                        clientSocket.Send(System.Text.Encoding.ASCII.GetBytes("ERR:UCVI:NULL LENGTH"));
                        return;
                    }
                    loadbuff = new byte[l];
                    loadpos = 0;
                    waitingcvid = l;
                    return;
                }
            }
        }
    }
    private void FixedUpdate() {
        // imgrot tracks the total turn, so after a full turn in either direction the object is
        // rotated back 360 degrees and the tracked angle stays within one revolution.
        if(imgrotspeed != 0.0f) {
            imgrot = imgrot + imgrotspeed;
            img2.gameObject.transform.Rotate(0,0,imgrotspeed);
            if(imgrot >= 360.0) {
                imgrot -= 360.0;
                img2.gameObject.transform.Rotate(0,0,-360.0f);
            }
            if(imgrot <= -360.0) {
                imgrot += 360.0;
                img2.gameObject.transform.Rotate(0,0,360.0f);
            }
        }
        // Text queued in pleasedebugtext is shown once and then the queue is emptied.
        if(pleasedebugtext.Length > 0) {
            debugtxt.text = pleasedebugtext;
            pleasedebugtext = "";
        }
    }
    public GameObject setupcanvas;
    public InputField PPIPIDUI;
    string PPIPID = "XX";
    /// <summary>
    /// Defaults used when id.txt or ip.txt is absent.
    /// </summary>
    string PPIP = "192.168.111.135";
    /// <summary>
    /// Opens the setup panel with the current id in the input field.
    /// </summary>
    public void onsetup() {
        PPIPIDUI.text = PPIPID;
        setupcanvas.SetActive(true);
    }
    public void setbrgighness(float v) {
        // Unity expects a brightness value between 0 and 1.
        Screen.brightness = v;
    }
    AndroidJavaClass _turnonoffscreen;
    AndroidJavaObject _activity;
    byte[] _receiveBuffer = new byte[4096];
    private int pleaseunlock = 0;
    /// <summary>
    /// Turns the screen off through the Android helper class, passing the current activity, and
    /// starts the 200-frame countdown after which Update turns it back on.
    /// </summary>
    public void onsleep() {
        AndroidJavaClass UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        _activity = UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
        _turnonoffscreen = new AndroidJavaClass("com.paradise.turnonoffscreen.turnonoffscreen");
        object[] parameters = {
            _activity
        };
        _turnonoffscreen.CallStatic("turnoff", parameters);
        pleaseunlock = 200;
    }

    public void onclosesetup() {
        // Only a changed id is saved and forces a reconnect, so that the new greeting reports it.
        if(PPIPID != PPIPIDUI.text) {
            PPIPID = PPIPIDUI.text;
            string PP_IP_ID_FILENAME = Application.persistentDataPath + "/id.txt";
            try {
                System.IO.File.WriteAllText(PP_IP_ID_FILENAME, PPIPID);
            }
            catch (Exception) {
                ;
            }
            clientSocket.Close();
            connected = false;
        }
        setupcanvas.SetActive(false);
    }
}
