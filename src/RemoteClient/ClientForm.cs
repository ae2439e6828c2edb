/*
 * Runs a Windows Forms remote-control client. It sends this machine's keyboard and mouse input to
 * a host over one connected UDP socket, and shows the video frames the host streams back. After
 * the form is shown, Start asks for a pair code and hashes it into two 32-byte keys: an HMAC key
 * over whole packets and an AES-GCM key for payloads. Input handlers and a one-second keepalive
 * timer encrypt small payloads on the UI thread. A thread-pool receive loop decrypts packets,
 * rebuilds JPEG frames from chunks and passes bitmaps to the UI through BeginInvoke. The `_frames`
 * lock and Interlocked counters are the state both sides share, and a second timer turns the
 * counters into a stats overlay; Velopack update checks run separately.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RemoteClient;

public partial class ClientForm : Form
{
    /// <summary>
    /// Written into the 16-byte session field of every packet this client builds, and shown in the
    /// status text.
    /// </summary>
    private static readonly Guid SessionId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private const string UpdateFeedUrl = "https://updates.remoteclient.example/client/";
    /// <summary>
    /// Byte sizes used by the packet layouts: the truncated HMAC, the AES-GCM nonce and the AES-GCM
    /// tag.
    /// </summary>
    private const int MacLen = 16, NonceLen = 12, GcmTagLen = 16;

    // ===== PI TARGET (PiPublicIp: appSettings in App.config) =====
    private static readonly string PiPublicIp = System.Configuration.ConfigurationManager.AppSettings["PiPublicIp"]; // or your DDNS hostname (no :port here)
    private const int PiPort = 50000;
    // ===============================

    private System.Windows.Forms.Timer _keepAliveTimer;
    /// <summary>
    /// Counts keepalive pings only; input packets are not counted here.
    /// </summary>
    private int _rawPktsSent;

    /// <summary>
    /// Both keys stay empty until Start derives them, and the receive loop drops every packet until
    /// both are 32 bytes long.
    /// </summary>
    private byte[] _sessionKey = Array.Empty<byte>();
    private byte[] _encKey = Array.Empty<byte>(); // AES-GCM key

    // packet types
    private const byte ClientHello = 2;
    private const byte Data = 3;

    // channels
    private const byte ChannelControl = 1;
    private const byte ChannelVideo = 2;

    // video payload ops
    private const byte EvVideoChunk = 30;
    private const byte EvVideoProbe = 31;

    /// <summary>
    /// Called with map type 0, which turns a virtual-key code into a hardware scan code, or 0 when
    /// there is none.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MapVirtualKey")]
    private static extern int MapVirtualKey(uint uCode, uint uMapType);

    /// <summary>
    /// SHA-256 over a fixed UTF-8 prefix plus the trimmed pair code yields the 32-byte HMAC key.
    /// The host must derive the same key from the same code for either side to accept the other's
    /// packets.
    /// </summary>
    private static byte[] DeriveSessionKey(string pairCode)
    {
        var bytes = Encoding.UTF8.GetBytes("ElsatiaRemote|" + pairCode);
        return SHA256.HashData(bytes);
    }

    // Mouse send
    private const byte EvMouseMove = 10;
    private const byte EvMouseLeftDown = 11;
    private const byte EvMouseLeftUp = 12;
    private const byte EvMouseRightDown = 13;
    private const byte EvMouseRightUp = 14;
    private const byte EvMouseMidDown = 15;
    private const byte EvMouseMidUp = 16;
    private const byte EvMouseWheel = 17;

    /// <summary>
    /// Toggled by F12; every input handler returns early while it is false, but keepalives keep
    /// flowing.
    /// </summary>
    private bool _sendingEnabled = true;
    /// <summary>
    /// Time of the last mouse move that was sent, plus the last normalized position, used to
    /// throttle moves and skip repeats.
    /// </summary>
    private long _lastMoveTicks;
    private ushort _lastX, _lastY;

    private UdpClient _udp;
    private CancellationTokenSource _recvCts;

    private readonly Label _status = new Label
    {
        AutoSize = true,
        Left = 12,
        Top = 12,
        Text = "Status: starting..."
    };

    private readonly Label _hint = new Label
    {
        AutoSize = true,
        Left = 12,
        Top = 40,
        Text = "Click this window and type. Keys/mouse send to host. (F12 toggles sending)"
    };

    private readonly Button _updateBtn = new Button
    {
        Left = 760,
        Top = 34,
        Width = 210,
        Height = 28,
        Text = "Check Updates"
    };

    private readonly PictureBox _view = new PictureBox
    {
        Left = 12,
        Top = 70,
        Width = 960,
        Height = 540,
        SizeMode = PictureBoxSizeMode.Zoom,
        BorderStyle = BorderStyle.FixedSingle
    };

    private readonly Label _overlay = new Label
    {
        AutoSize = true,
        BackColor = Color.FromArgb(160, 0, 0, 0),
        ForeColor = Color.Lime,
        Font = new Font("Consolas", 10),
        Padding = new Padding(6),
        Left = 18,
        Top = 76,
        Text = "stats..."
    };

    private System.Windows.Forms.Timer _statsTimer;

    // video stats
    private long _bytesVideoIn;
    private int _framesCompleted;
    private int _framesDisplayed;
    private int _framesDroppedExpired;
    private int _framesDroppedOld;

    // fps/kbps calc
    private long _lastBytesVideoIn;
    private int _lastFramesDisplayed;

    /// <summary>
    /// Highest frame id put on screen so far, written on the UI thread; 0 means nothing has been
    /// shown, which turns off the "too old" check.
    /// </summary>
    private uint _latestFrameShown;

    /// <summary>
    /// In-progress frame assemblies keyed by frame id, guarded by a lock on the dictionary itself
    /// because the overlay timer reads its count.
    /// </summary>
    private readonly Dictionary<uint, FrameAssembly> _frames = new Dictionary<uint, FrameAssembly>();

    public ClientForm()
    {
        Text = $"RemoteClient v{GetDisplayVersion()} (AES-GCM encrypted payloads)";
        Width = 1000;
        Height = 680;
        Controls.Add(_status);
        Controls.Add(_hint);
        Controls.Add(_updateBtn);
        Controls.Add(_view);
        Controls.Add(_overlay);
        _overlay.BringToFront();

        // A click runs the check with a status callback, so the result shows in the title and in
        // message boxes.
        _updateBtn.Click += async (_, _) => await DoUpdateAsync();

        // Checks automatically 2.5 s after construction, on the UI thread, with no status callback,
        // so the title is unchanged and no message box shows. All exceptions are swallowed.
        Task.Run(async () =>
        {
            await Task.Delay(2500);
            // Invoke runs the update check on the UI thread, and the Task it returns is awaited
            // here on the pool thread.
            try { await (Task)Invoke(new Func<Task>(() => CheckAndApplyUpdatesAsync(UpdateFeedUrl))); } catch { }
        });

        // Lets the form see keys first even while a child control has focus.
        KeyPreview = true;

        // Start runs on Shown rather than in the constructor, so the pair-code dialog opens over a
        // window that is already visible.
        Shown += (_, _) => Start();
        FormClosing += (_, _) => StopAll();

        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;

        MouseMove += OnMouseMove;
        MouseDown += OnMouseDown;
        MouseUp += OnMouseUp;
        MouseWheel += OnMouseWheel;
        // The video view and its overlay cover most of the window, so they get the mouse over it.
        foreach (var c in new Control[] { _view, _overlay })
        {
            c.MouseMove += OnMouseMove;
            c.MouseDown += OnMouseDown;
            c.MouseUp += OnMouseUp;
        }

        FirewallHelper.EnsureUdpAppRulePromptedOnce("ElsatiaRemoteClient");
    }

    /// <summary>
    /// The button stays disabled while a check runs, which blocks overlapping manual checks.
    /// </summary>
    private async Task DoUpdateAsync()
    {
        _updateBtn.Enabled = false;
        // If update applies successfully it will exit+restart, so this function may not return.
        try
        {
            await CheckAndApplyUpdatesAsync(UpdateFeedUrl, status: s =>
            {
                try { BeginInvoke(new Action(() => { Text = "RemoteClient - " + s; })); } catch { }
            });
        }
        finally
        {
            _updateBtn.Enabled = true;
            // Restore the display version after any non-restart outcome.
            try { BeginInvoke(new Action(() => { Text = $"RemoteClient v{GetDisplayVersion()} (AES-GCM encrypted payloads)"; })); } catch { }
        }
    }

    /// <summary>
    /// Sets up the session in order: keys, then the socket, then the hello, the keepalive, the
    /// receive loop and the stats timer. The keys must exist before the first send or receive uses
    /// them.
    /// </summary>
    private void Start()
    {
        var pairCode = PromptForPairCode();
        if (string.IsNullOrWhiteSpace(pairCode))
        {
            _status.Text = "Cancelled (no pair code).";
            // BeginInvoke defers Close until the Shown handler has returned.
            BeginInvoke(Close);
            return;
        }

        _sessionKey = DeriveSessionKey(pairCode.Trim());
        _encKey = DeriveEncKey(_sessionKey);

        // When the address doesn't parse, no socket is created; `_udp` stays null, so the input
        // handlers and the keepalive send nothing.
        if (!IPAddress.TryParse(PiPublicIp, out var piIp))
        {
            _status.Text = $"Invalid PiPublicIp: '{PiPublicIp}'";
            return;
        }


        _udp = new UdpClient();
        // Connecting a UDP client fixes its default destination, so Send needs no endpoint, and
        // Receive takes datagrams only from this peer.
        _udp.Connect(new IPEndPoint(piIp, PiPort));

        // The hello is sent once, with no retry here; later traffic is the per-second keepalive
        // and user input.
        SendHello(_udp, ClientHello, SessionId, _sessionKey);

        _keepAliveTimer = new System.Windows.Forms.Timer();
        _keepAliveTimer.Interval = 1000;
        _keepAliveTimer.Tick += (_, _) =>
        {
            try
            {
                if (_udp == null) return;
                // tiny encrypted keepalive on control channel
                Span<byte> p = stackalloc byte[1];
                p[0] = 0x63; // Ping
                var pkt = BuildEncryptedDataPacket(ChannelControl, p);
                _udp.Send(pkt, pkt.Length);
                Interlocked.Increment(ref _rawPktsSent);
            }
            catch
            {
            }
        };
        _keepAliveTimer.Start();

        _recvCts = new CancellationTokenSource();
        // The receive loop blocks in Receive on a pool thread; cancelling the token alone does not
        // wake it, so closing the socket in StopAll is what ends it.
        Task.Run(() => ReceiveLoop(_udp, _recvCts.Token));

        _statsTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _statsTimer.Tick += (_, _) => UpdateOverlay();
        _statsTimer.Start();

        _status.Text = $"Pi: {PiPublicIp}:{PiPort} | Session: {SessionId} | Sending: ON";
    }

    /// <summary>
    /// Each step has its own try, so one failure can't skip the rest. Closing the socket makes the
    /// blocked Receive throw, which exits the receive loop. Both timers tick on the UI thread, as
    /// this method does, so a tick can't run at the same time.
    /// </summary>
    private void StopAll()
    {
        try
        {
            _recvCts?.Cancel();
        }
        catch
        {
        }
        _recvCts = null;

        try
        {
            _statsTimer?.Stop();
        }
        catch
        {
        }
        _statsTimer = null;

        try
        {
            _udp?.Close();
        }
        catch
        {
        }
        _udp = null;

        try
        {
            _view.Image?.Dispose();
            _view.Image = null;
        }
        catch
        {
        }

        try { _keepAliveTimer?.Stop(); } catch { }
        _keepAliveTimer = null;
    }

    /// <summary>
    /// Appends the three ASCII bytes E, N, C to the 32-byte session key and hashes the 35 bytes.
    /// The result is a separate 32-byte key, which selects AES-256 in AesGcm.
    /// </summary>
    private static byte[] DeriveEncKey(byte[] sessionKey)
    {
        var salt = new byte[sessionKey.Length + 3];
        Buffer.BlockCopy(sessionKey, 0, salt, 0, sessionKey.Length);
        salt[^3] = (byte)'E'; salt[^2] = (byte)'N'; salt[^1] = (byte)'C';
        return SHA256.HashData(salt);
    }

    /// <summary>
    /// The caller must size the packet with MacLen free bytes at the end. HMAC-SHA256 covers
    /// everything before them, and only the first 16 of its 32 bytes are kept.
    /// </summary>
    private static void AppendMac(Span<byte> packet, byte[] key)
    {
        int macOffset = packet.Length - MacLen;
        Span<byte> tmp = stackalloc byte[32];
        using var h = new HMACSHA256(key);
        h.TryComputeHash(packet[..macOffset], tmp, out _);
        tmp[..MacLen].CopyTo(packet[macOffset..]);
    }

    private static bool VerifyMac(ReadOnlySpan<byte> packet, byte[] key)
    {
        // 33 bytes is the smallest packet that holds a type byte, a 16-byte session id and the
        // MAC.
        if (packet.Length < 1 + 16 + MacLen) return false;
        int macOffset = packet.Length - MacLen;
        Span<byte> tmp = stackalloc byte[32];
        using var h = new HMACSHA256(key);
        h.TryComputeHash(packet[..macOffset], tmp, out _);
        return packet[macOffset..].SequenceEqual(tmp[..MacLen]);
    }

    // AES-GCM packet layout:
    // [type(1)][sid(16)][channel(1)][nonce(12)][cipher(N)][tag(16)][mac(16)]
    private byte[] BuildEncryptedDataPacket(byte channel, ReadOnlySpan<byte> plaintextPayload)
    {
        Span<byte> nonce = stackalloc byte[NonceLen];
        RandomNumberGenerator.Fill(nonce);

        var cipher = new byte[plaintextPayload.Length];
        Span<byte> tag = stackalloc byte[GcmTagLen];

        using (var aes = new AesGcm(_encKey))
        {
            aes.Encrypt(nonce, plaintextPayload, cipher, tag, default);
        }

        var pkt = new byte[1 + 16 + 1 + NonceLen + cipher.Length + GcmTagLen + MacLen];
        pkt[0] = Data;
        SessionId.TryWriteBytes(pkt.AsSpan(1, 16));

        pkt[17] = channel;

        int off = 18;
        nonce.CopyTo(pkt.AsSpan(off, NonceLen));
        off += NonceLen;

        Buffer.BlockCopy(cipher, 0, pkt, off, cipher.Length);
        off += cipher.Length;

        tag.CopyTo(pkt.AsSpan(off, GcmTagLen));
        // The MAC is computed last, so it covers the header, nonce, ciphertext and GCM tag.
        AppendMac(pkt, _sessionKey);
        return pkt;
    }

    /// <summary>
    /// Checks the MAC before trying to decrypt, so a packet with a bad MAC never reaches AES-GCM.
    /// Any decryption failure, such as a wrong key or a changed tag, returns false rather than
    /// throwing.
    /// </summary>
    private bool TryDecryptPayload(byte[] packet, out byte channel, out byte[] plaintext)
    {
        plaintext = Array.Empty<byte>();
        channel = 0;

        // 62 bytes is a packet whose ciphertext is empty; anything shorter can't hold every fixed
        // field.
        if (packet.Length < 1 + 16 + 1 + NonceLen + GcmTagLen + MacLen) return false;
        if (packet[0] != Data) return false;

        channel = packet[17];

        if (!VerifyMac(packet, _sessionKey)) return false;

        int macOffset = packet.Length - MacLen;

        int nonceOff = 18;
        int cipherOff = nonceOff + NonceLen;
        // Example: a 65-byte packet has its MAC at 49, so the cipher length is 49 - 16 - 30 = 3.
        int cipherLen = macOffset - GcmTagLen - cipherOff;
        if (cipherLen < 0) return false;

        Span<byte> nonce = packet.AsSpan(nonceOff, NonceLen);
        Span<byte> cipher = packet.AsSpan(cipherOff, cipherLen);
        Span<byte> tag = packet.AsSpan(cipherOff + cipherLen, GcmTagLen);

        plaintext = new byte[cipherLen];
        try
        {
            using var aes = new AesGcm(_encKey);
            aes.Decrypt(nonce, cipher, tag, plaintext, default);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a 41-byte hello: the type, the session id, 8 random bytes and the truncated HMAC.
    /// Nothing in it is encrypted.
    /// </summary>
    private static void SendHello(UdpClient udp, byte type, Guid sid, byte[] sessionKey)
    {
        Span<byte> nonce = stackalloc byte[8];
        RandomNumberGenerator.Fill(nonce);

        var pkt = new byte[1 + 16 + 8 + MacLen];
        pkt[0] = type;
        sid.TryWriteBytes(pkt.AsSpan(1, 16));
        nonce.CopyTo(pkt.AsSpan(17, 8));
        AppendMac(pkt, sessionKey);
        udp.Send(pkt, pkt.Length);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // F12 is handled before the sending check, so it can switch sending back on.
        if (e.KeyCode == Keys.F12)
        {
            _sendingEnabled = !_sendingEnabled;
            _status.Text = $"Pi: {PiPublicIp}:{PiPort} | Session: {SessionId} | Sending: {(_sendingEnabled ? "ON" : "OFF")}";
            e.Handled = true;
            return;
        }

        if (!_sendingEnabled || _udp == null) return;

        // Keys with no scan code, which MapVirtualKey reports as 0, are dropped. The scan code is
        // sent little-endian after the opcode.
        ushort scan = (ushort)MapVirtualKey((uint)e.KeyCode, 0);
        if (scan == 0) return;

        Span<byte> p = stackalloc byte[3];
        p[0] = 1; // KeyDown
        p[1] = (byte)(scan & 0xFF);
        p[2] = (byte)(scan >> 8);

        var pkt = BuildEncryptedDataPacket(ChannelControl, p);
        _udp.Send(pkt, pkt.Length);
        // Marking the key handled keeps it from also acting on this window's controls.
        e.Handled = true;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (!_sendingEnabled || _udp == null) return;

        ushort scan = (ushort)MapVirtualKey((uint)e.KeyCode, 0);
        if (scan == 0) return;

        Span<byte> p = stackalloc byte[3];
        p[0] = 2; // KeyUp
        p[1] = (byte)(scan & 0xFF);
        p[2] = (byte)(scan >> 8);

        var pkt = BuildEncryptedDataPacket(ChannelControl, p);
        _udp.Send(pkt, pkt.Length);
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_sendingEnabled || _udp == null) return;

        // Sends at most one move every 5 ms, and only when the normalized position changed.
        long now = Environment.TickCount64;
        if (now - _lastMoveTicks < 5) return;
        _lastMoveTicks = now;

        // Uses the screen cursor position rather than the event's control-relative point, so every
        // control that forwards moves reports in the same space.
        var p = Cursor.Position;
        var vs = SystemInformation.VirtualScreen;

        // Example: a 1920-pixel virtual screen starting at 0 maps x = 959 to 959 × 65535 / 1919 =
        // 32750, and x = 1919 to 65535.
        ushort nx = NormalizeToUShort(p.X, vs.Left, vs.Width);
        ushort ny = NormalizeToUShort(p.Y, vs.Top, vs.Height);
        if (nx == _lastX && ny == _lastY) return;

        _lastX = nx;
        _lastY = ny;

        Span<byte> b = stackalloc byte[5];
        b[0] = EvMouseMove;
        b[1] = (byte)(nx & 0xFF); b[2] = (byte)(nx >> 8);
        b[3] = (byte)(ny & 0xFF); b[4] = (byte)(ny >> 8);

        var pkt = BuildEncryptedDataPacket(ChannelControl, b);
        _udp.Send(pkt, pkt.Length);
    }

    private void OnMouseDown(object sender, MouseEventArgs e) =>
        SendMouseButton(e.Button, EvMouseLeftDown, EvMouseRightDown, EvMouseMidDown);

    private void OnMouseUp(object sender, MouseEventArgs e) =>
        SendMouseButton(e.Button, EvMouseLeftUp, EvMouseRightUp, EvMouseMidUp);

    /// <summary>
    /// Only the left, right and middle buttons produce an event; other buttons are ignored.
    /// </summary>
    private void SendMouseButton(MouseButtons button, byte left, byte right, byte middle)
    {
        if (!_sendingEnabled || _udp == null) return;

        Span<byte> b = stackalloc byte[1];
        switch (button)
        {
            case MouseButtons.Left: b[0] = left; break;
            case MouseButtons.Right: b[0] = right; break;
            case MouseButtons.Middle: b[0] = middle; break;
            default: return;
        }

        var pkt = BuildEncryptedDataPacket(ChannelControl, b);
        _udp.Send(pkt, pkt.Length);
    }

    /// <summary>
    /// This handler is attached to the form only, not to the video view or the overlay.
    /// </summary>
    private void OnMouseWheel(object sender, MouseEventArgs e)
    {
        if (!_sendingEnabled || _udp == null) return;

        // The delta goes out as a little-endian signed 16-bit value; for example, -120 becomes the
        // bytes 0x88 and 0xFF.
        short delta = (short)e.Delta;

        Span<byte> b = stackalloc byte[3];
        b[0] = EvMouseWheel;
        b[1] = (byte)(delta & 0xFF);
        b[2] = (byte)((ushort)delta >> 8);

        var pkt = BuildEncryptedDataPacket(ChannelControl, b);
        _udp.Send(pkt, pkt.Length);
    }

    /// <summary>
    /// Clamps the value into [min, min+size-1] and scales it to 0..65535, using long arithmetic. A
    /// size of 0 or 1 returns 0, which avoids dividing by zero.
    /// </summary>
    private static ushort NormalizeToUShort(int value, int min, int size)
    {
        if (size <= 1) return 0;
        long v = value - min;
        if (v < 0) v = 0;
        if (v > size - 1) v = size - 1;
        return (ushort)((v * 65535) / (size - 1));
    }

    private void ReceiveLoop(UdpClient udp, CancellationToken ct)
    {
        IPEndPoint remote = null;

        while (!ct.IsCancellationRequested)
        {
            byte[] packet;
            try
            {
                packet = udp.Receive(ref remote);
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused)
            {
                // An ICMP port unreachable (the host not yet listening, or restarting) fails one
                // Receive; the socket stays usable.
                continue;
            }
            catch
            {
                break;
            }

            if (_sessionKey.Length != 32 || _encKey.Length != 32) continue;

            if (!TryDecryptPayload(packet, out var channel, out var payload))
                continue;

            // Only video-channel packets are acted on; other channels decrypt and are then
            // dropped. The byte count includes the packet headers, not only the JPEG data.
            if (channel == ChannelVideo)
            {
                Interlocked.Add(ref _bytesVideoIn, packet.Length);
                HandleVideoPayload(payload);
            }
        }
    }

    /// <summary>
    /// A chunk payload is the opcode, then a little-endian u32 frame id, u16 chunk index and u16
    /// chunk count, then at least one data byte. Chunks of one frame are joined in index order into
    /// a JPEG.
    /// </summary>
    private void HandleVideoPayload(byte[] payload)
    {
        if (payload.Length < 1) return;

        int o = 0;
        byte op = payload[o++];

        if (op == EvVideoProbe)
            return;

        if (op != EvVideoChunk) return;

        if (payload.Length < 1 + 8) return;

        uint frameId = (uint)(payload[o++] | (payload[o++] << 8) | (payload[o++] << 16) | (payload[o++] << 24));
        ushort idx = (ushort)(payload[o++] | (payload[o++] << 8));
        ushort count = (ushort)(payload[o++] | (payload[o++] << 8));

        int dataLen = payload.Length - o;
        if (dataLen <= 0) return;

        // Drops chunks more than two frames behind the newest shown. Example: with 100 shown,
        // frame 97 is dropped (99 < 100), while frame 98 is kept.
        if (_latestFrameShown != 0 && frameId + 2 < _latestFrameShown)
        {
            Interlocked.Increment(ref _framesDroppedOld);
            return;
        }

        // Pruning, storing and joining all happen under the lock, so the overlay's count read and
        // this thread never see the dictionary mid-change.
        lock (_frames)
        {
            var now = DateTime.UtcNow;

            List<uint> expired = new();
            foreach (var kv in _frames)
            {
                var age = now - kv.Value.StartUtc;
                if (age.TotalSeconds > 1.0) expired.Add(kv.Key);
            }

            foreach (var k in expired) _frames.Remove(k);
            if (expired.Count > 0) Interlocked.Add(ref _framesDroppedExpired, expired.Count);

            // Keeps the three highest frame ids and drops lower ones without counting them. The
            // current frame may be added after this, so up to four can be in progress.
            if (_frames.Count > 3)
            {
                var toRemove = _frames.Keys.OrderBy(x => x).Take(_frames.Count - 3).ToList();
                foreach (var k in toRemove) _frames.Remove(k);
            }

            if (!_frames.TryGetValue(frameId, out var a))
            {
                // The chunk count comes from the first chunk seen for a frame; later chunks with a
                // different count don't change it.
                a = new FrameAssembly
                {
                    ChunkCount = count,
                    Chunks = new byte[count][],
                    Received = 0,
                    StartUtc = now
                };
                _frames[frameId] = a;
            }

            // Out-of-range indexes and duplicate chunks are ignored, so Received counts distinct
            // chunks only.
            if (idx >= a.ChunkCount) return;
            if (a.Chunks[idx] != null) return;

            var data = new byte[dataLen];
            Buffer.BlockCopy(payload, o, data, 0, dataLen);

            a.Chunks[idx] = data;
            a.Received++;

            if (a.Received != a.ChunkCount)
                return;

            Interlocked.Increment(ref _framesCompleted);

            int total = 0;
            for (int i = 0; i < a.ChunkCount; i++) total += a.Chunks[i].Length;

            var jpeg = new byte[total];
            int p = 0;
            for (int i = 0; i < a.ChunkCount; i++)
            {
                Buffer.BlockCopy(a.Chunks[i], 0, jpeg, p, a.Chunks[i].Length);
                p += a.Chunks[i].Length;
            }

            // The frame is removed before decoding, so a JPEG that fails to decode counts as
            // assembled but never as displayed.
            _frames.Remove(frameId);

            try
            {
                using var ms = new MemoryStream(jpeg);
                using var img = Image.FromStream(ms);
                // Copying into a new Bitmap detaches the image from the MemoryStream, which GDI+
                // otherwise needs kept open, so the stream can be disposed here.
                var bmp = new Bitmap(img);

                BeginInvoke(new Action(() =>
                {
                    // The old bitmap is disposed on the UI thread only after it is replaced, so
                    // the PictureBox never paints a disposed image.
                    _view.Image?.Dispose();
                    _view.Image = bmp;
                    _latestFrameShown = Math.Max(_latestFrameShown, frameId);
                    Interlocked.Increment(ref _framesDisplayed);
                }));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Runs every 1000 ms, so the per-tick differences are per-second rates. Example: 250,000 bytes
    /// in one tick is 250,000 × 8 / 1000 = 2000 kbps. CompareExchange with 0 and 0 serves as an
    /// atomic read of each counter.
    /// </summary>
    private void UpdateOverlay()
    {
        long bytesNow = Interlocked.Read(ref _bytesVideoIn);
        int disp = Interlocked.CompareExchange(ref _framesDisplayed, 0, 0);
        int comp = Interlocked.CompareExchange(ref _framesCompleted, 0, 0);
        int droppedOld = Interlocked.CompareExchange(ref _framesDroppedOld, 0, 0);
        int droppedExpired = Interlocked.CompareExchange(ref _framesDroppedExpired, 0, 0);
        int rawSent = Interlocked.CompareExchange(ref _rawPktsSent, 0, 0);

        long dBytes = bytesNow - _lastBytesVideoIn;
        int dDisp = disp - _lastFramesDisplayed;

        _lastBytesVideoIn = bytesNow;
        _lastFramesDisplayed = disp;

        double kbps = (dBytes * 8.0) / 1000.0;

        int inflight;
        lock (_frames) inflight = _frames.Count;

        _overlay.Text =
            $"FPS: {dDisp}\r\n" +
            $"kbps in: {kbps:0}\r\n" +
            $"frames: disp {disp} / asm {comp}\r\n" +
            $"drop: old {droppedOld}  exp {droppedExpired}\r\n" +
            $"inflight: {inflight}\r\n" +
            $"sent: {rawSent}";
    }

    /// <summary>
    /// A null status callback means a silent check: no title changes and no message boxes on any
    /// path. A successful download ends in ApplyUpdatesAndRestart, which restarts the app.
    /// </summary>
    private async Task CheckAndApplyUpdatesAsync(string feedUrl, Action<string> status = null)
    {
        try
        {
            status?.Invoke("Checking for updates...");

            var mgr = new Velopack.UpdateManager(feedUrl);
            // Only a Velopack-installed build can update. Other builds just show a message when the
            // user asked (a status callback is given); the automatic check shows none.
            if (!mgr.IsInstalled)
            {
                if (status != null) MessageBox.Show(
                    "This build is not installed via Velopack.\n\nRun the generated Setup.exe from your Releases folder to install it.\nThen open the installed app and updates will work.",
                    "Not Installed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return;
            }

            var updateInfo = await mgr.CheckForUpdatesAsync();
            if (updateInfo == null)
            {
                status?.Invoke("Up to date");
                if (status != null) MessageBox.Show("You're already on the latest version.", "Up to date", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var progress = new Form
            {
                Text = "Updating...",
                Width = 520,
                Height = 140,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var bar = new ProgressBar { Left = 12, Top = 12, Width = 480, Height = 22, Minimum = 0, Maximum = 100 };
            var lbl = new Label { Left = 12, Top = 42, Width = 480, Text = "Downloading..." };
            var lblFeed = new Label { Left = 12, Top = 66, Width = 480, Text = $"Feed: {feedUrl}" };

            progress.Controls.Add(bar);
            progress.Controls.Add(lbl);
            progress.Controls.Add(lblFeed);

            // The progress window is modeless and owned by this form, and it is disposed when the
            // method leaves.
            progress.Show(this);

            using var cts = new CancellationTokenSource();
            await mgr.DownloadUpdatesAsync(updateInfo, p =>
            {
                try
                {
                    progress.BeginInvoke(new Action(() =>
                    {
                        // The reported percent is clamped to the bar's 0..100 range before it is
                        // assigned.
                        bar.Value = Math.Max(0, Math.Min(100, p));
                        lbl.Text = $"Downloading... {p}%";
                    }));
                }
                catch
                {
                }
            }, cts.Token);

            // Applies update and restarts this app
            mgr.ApplyUpdatesAndRestart(updateInfo.TargetFullRelease);
        }
        catch (Exception ex)
        {
            status?.Invoke("Update failed");
            if (status != null) MessageBox.Show(ex.ToString(), "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Tries the Velopack installed version first, then the file-version attribute, then the
    /// assembly version, and finally returns "0.0.0".
    /// </summary>
    public static string GetDisplayVersion()
    {
        // Prefer Velopack's installed version.
        // Fallback to assembly metadata if this build isn't Velopack-installed.
        try
        {
            var mgr = new Velopack.UpdateManager(UpdateFeedUrl);
            if (mgr.IsInstalled && mgr.CurrentVersion != null)
                return mgr.CurrentVersion.ToString();
        }
        catch
        {
        }

        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var fileVer = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false)
            .OfType<System.Reflection.AssemblyFileVersionAttribute>().FirstOrDefault();
        if (fileVer != null && !string.IsNullOrWhiteSpace(fileVer.Version))
            return fileVer.Version;

        var v = asm.GetName().Version;
        return v != null ? v.ToString() : "0.0.0";
    }

    /// <summary>
    /// Shows a modal dialog where Enter presses OK and Esc presses Cancel. Cancel or closing the
    /// dialog returns an empty string, which Start treats as "no pair code".
    /// </summary>
    private static string PromptForPairCode()
    {
        using var f = new Form
        {
            Text = "Enter Pair Code",
            Width = 620,
            Height = 170,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        var lbl = new Label { Left = 12, Top = 12, Width = 580, Text = "Paste the Pair Code shown on the Host window:" };
        var tb = new TextBox { Left = 12, Top = 38, Width = 580 };
        var ok = new Button { Text = "OK", Left = 412, Width = 80, Top = 76, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 512, Width = 80, Top = 76, DialogResult = DialogResult.Cancel };

        f.Controls.Add(lbl);
        f.Controls.Add(tb);
        f.Controls.Add(ok);
        f.Controls.Add(cancel);
        f.AcceptButton = ok;
        f.CancelButton = cancel;

        return f.ShowDialog() == DialogResult.OK ? tb.Text : "";
    }

    /// <summary>
    /// State for one frame: a slot per chunk, a count of the distinct chunks filled, and its start
    /// time for the one-second expiry.
    /// </summary>
    private sealed class FrameAssembly
    {
        public int ChunkCount;
        public int Received;
        public byte[][] Chunks = Array.Empty<byte[]>();
        public DateTime StartUtc = DateTime.UtcNow;
    }
}
