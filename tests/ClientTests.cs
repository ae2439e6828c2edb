/*
 * Drives the real client end to end. Each test runs Program's entry point on its own STA thread,
 * answers the pair-code dialog, and plays the Pi host on loopback UDP port 50000. It opens what
 * the client sends with PairKeys and seals what it sends back. Input goes in through the form's
 * protected OnXxx handlers, and state comes out of private fields by reflection, mostly on the UI
 * thread. The constructor binds the port and Dispose releases it, so two tests cannot run at once.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using PiHost;
using RemoteClient;
using Xunit;

/// <summary>
/// Runs the client as Program.Main does, answers its pair-code dialog, and plays the Pi on 127.0.0.1:50000,
/// where this project's config points PiPublicIp.
/// </summary>
public sealed class ClientTests : IDisposable
{
    /// <summary>
    /// The client gets this code through the dialog in Start, so packets sealed by either end open
    /// at the other.
    /// </summary>
    private const string PairCode = "test-pair";
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Not readonly because the video test closes and rebinds it.
    /// </summary>
    private UdpClient _pi = new(new IPEndPoint(IPAddress.Loopback, 50000));
    private readonly PairKeys _keys = new(PairCode);
    private ClientForm _form;
    private Thread _ui;

    /// <summary>
    /// With no packet for 3 s, Receive throws SocketException instead of hanging the test.
    /// </summary>
    public ClientTests() => _pi.Client.ReceiveTimeout = 3000;

    public void Dispose()
    {
        foreach (var form in Enumerable.Reverse(OpenForms())) // message boxes before the window they stand over
            WaitUntil(() =>
            {
                // Close must run on the UI thread, and BeginInvoke queues it there. The loop then
                // polls until the form has left Application.OpenForms.
                try { form.BeginInvoke(new Action(() => { if (!form.IsDisposed) form.Close(); })); }
                catch (InvalidOperationException) { } // its handle is not made yet
                return !OpenForms().Contains(form);
            });
        _ui?.Join(5000);
        _pi.Close();
    }

    [Fact]
    public void Start_CancelledPairCode_ClosesTheWindow()
    {
        Start(null);
        // Join succeeds only once Application.Run has returned, that is, once the form has closed
        // itself after the cancel.
        Assert.True(_ui.Join(5000));
        Assert.Equal("RemoteClient v1.0.0.0 (AES-GCM encrypted payloads)", _form.Text);
        Assert.Equal("Cancelled (no pair code).", Field<Label>("_status").Text);
    }

    [Fact]
    public void Connect_HelloVerifiesUnderTheTrimmedPairCode()
    {
        // The spaces must be trimmed, or the hello would not verify under _keys.
        Start("  " + PairCode + " ");
        var hello = Receive(out _);
        Assert.Equal(41, hello.Length);
        Assert.Equal(2, hello[0]);
        Assert.True(_keys.Verify(hello));
        Assert.False(new PairKeys("other").Verify(hello));
        Assert.Equal("Pi: 127.0.0.1:50000 | Session: 11111111-1111-1111-1111-111111111111 | Sending: ON", Status());
    }

    [Fact]
    public void Keepalive_PingsArriveAndAreCountedAsSent()
    {
        Start();
        for (int pings = 0; pings < 2;)
            if (_keys.Open(Receive(out _)) is { Length: 1 } ping && ping[0] == 0x63) pings++;
        WaitUntil(() => int.Parse(Regex.Match(Overlay(), @"sent: (\d+)").Groups[1].Value) >= 2);
    }

    [Fact]
    public void Keyboard_SendsScanCodes_F12TogglesSendingAndIsNeverSent()
    {
        Start();
        Raise("OnKeyDown", new KeyEventArgs(Keys.A));
        // A key down is type 1, with the scan code as a little-endian u16: A gives 0x1E, 0.
        Assert.Equal([1, 0x1E, 0], NextEvent());
        Raise("OnKeyUp", new KeyEventArgs(Keys.A));
        Assert.Equal([2, 0x1E, 0], NextEvent());

        // LButton, B while sending is off, and both F12 presses send nothing. The next event seen
        // must be C, so any of them being sent fails the last assert.
        Raise("OnKeyDown", new KeyEventArgs(Keys.LButton)); // no scan code
        Raise("OnKeyDown", new KeyEventArgs(Keys.F12));
        Assert.EndsWith("Sending: OFF", Status());
        Raise("OnKeyDown", new KeyEventArgs(Keys.B));
        Raise("OnKeyDown", new KeyEventArgs(Keys.F12));
        Raise("OnKeyUp", new KeyEventArgs(Keys.F12));
        Assert.EndsWith("Sending: ON", Status());
        Raise("OnKeyDown", new KeyEventArgs(Keys.C));
        Assert.Equal([1, 0x2E, 0], NextEvent());
    }

    [Fact]
    public void Mouse_ButtonsWheelAndMovesReachTheHost()
    {
        Cursor.Position = Point.Empty; // off the window: only the test moves the mouse over it
        Start();
        // Each button has a down type and the next number for up: left 11/12, right 13/14, middle
        // 15/16.
        foreach (var (button, down) in new[] { (MouseButtons.Left, 11), (MouseButtons.Right, 13), (MouseButtons.Middle, 15) })
        {
            Raise("OnMouseDown", new MouseEventArgs(button, 1, 5, 5, 0));
            Assert.Equal([(byte)down], NextEvent());
            Raise("OnMouseUp", new MouseEventArgs(button, 1, 5, 5, 0));
            Assert.Equal([(byte)(down + 1)], NextEvent());
        }
        // XButton1 sends nothing, so the next event is the wheel: -120 as a little-endian short is
        // 0x88, 0xFF.
        Raise("OnMouseDown", new MouseEventArgs(MouseButtons.XButton1, 1, 5, 5, 0));
        Raise("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 5, 5, -120));
        Assert.Equal([17, 0x88, 0xFF], NextEvent());
        var view = Field<PictureBox>("_view"); // over most of the window
        Raise("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0), view);
        Assert.Equal([11], NextEvent());

        var screen = SystemInformation.VirtualScreen;
        _form.Invoke(new Action(() => Cursor.Position = new Point(screen.Right - 1, screen.Top))); // in order with its reads
        Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 5, 5, 0));
        // The coordinates come from Cursor.Position, not from the event's 5,5. The right edge of
        // the virtual screen gives 0xFFFF and its top gives 0. Passing skipped: 0 lets moves
        // through.
        Assert.Equal([10, 0xFF, 0xFF, 0, 0], NextEvent(skipped: 0));
        Thread.Sleep(10);
        Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 6, 6, 0)); // same position: not sent
        _form.Invoke(new Action(() => Cursor.Position = new Point(screen.Left, screen.Bottom - 1)));
        Thread.Sleep(10);
        Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 5, 5, 0), view);
        // The opposite corner gives 0, 0xFFFF. Getting it as the next event also shows that the
        // move with an unchanged cursor was dropped.
        Assert.Equal([10, 0, 0, 0xFF, 0xFF], NextEvent(skipped: 0));
    }

    [Fact]
    public void Video_FramesAssembleIntoTheView_OldExpiredForgedAndForeignDropped()
    {
        Start();
        Receive(out var client);
        // The client must survive this and still take the frames sent below from the rebound
        // socket.
        _pi.Close(); // the host restarts: a ping meets the closed port
        Thread.Sleep(1500);
        _pi = new UdpClient(new IPEndPoint(IPAddress.Loopback, 50000));
        var sid = Guid.Parse("11111111-1111-1111-1111-111111111111");
        void Send(PairKeys keys, byte[] payload, int flip = -1)
        {
            var packet = keys.Seal(sid, PairKeys.ChannelVideo, payload);
            // Flipping any bit after sealing breaks the packet's MAC, as in a forged packet.
            if (flip >= 0) packet[flip] ^= 1;
            _pi.Send(packet, packet.Length, client);
        }

        var chunks = Host.Chunks(10, Jpeg(64, 48), 300).ToList();
        Assert.True(chunks.Count >= 3);
        // Chunks are sent in reverse, with the last one sent twice, so assembly must cope with
        // out-of-order and duplicate chunks.
        foreach (var chunk in chunks.AsEnumerable().Reverse().Prepend(chunks.Last()))
            Send(_keys, chunk);
        WaitUntil(() => ViewSize() == new Size(64, 48));

        // Frame 7 is older than frame 10, which is already shown, so it counts as an old drop.
        Send(_keys, Host.Chunks(7, Jpeg(32, 24)).Single());
        // Byte 40 lies in the ciphertext, which starts at 30.
        Send(_keys, Host.Chunks(11, Jpeg(32, 24)).Single(), flip: 40);
        Send(new PairKeys("other"), Host.Chunks(12, Jpeg(32, 24)).Single());
        // This is only the first of several chunks of frame 13; the pause that follows lets it
        // expire.
        Send(_keys, Host.Chunks(13, Jpeg(64, 48), 300).First());
        Thread.Sleep(1100);
        Send(_keys, Host.Chunks(14, Jpeg(16, 16)).Single());
        WaitUntil(() => ViewSize() == new Size(16, 16));
        // Frames 10 and 14 are assembled and shown, frame 7 is the one old drop and frame 13 the
        // one expiry. The forged and foreign packets count nowhere.
        WaitUntil(() => Regex.IsMatch(Overlay(),
            @"^FPS: [1-9]\d*\r\nkbps in: [1-9]\d*\r\nframes: disp 2 / asm 2\r\ndrop: old 1  exp 1\r\ninflight: 0\r\nsent: \d+$"));
    }

    [Fact]
    public void Updates_NotInstalledBuild_SaysSoOnTheButtonOnly()
    {
        Start();
        Thread.Sleep(4000); // past the automatic check
        // The automatic check must stay silent in a build that is not installed.
        Assert.DoesNotContain(OpenForms(), f => f.Text == "Not Installed");
        _form.BeginInvoke(new Action(Field<Button>("_updateBtn").PerformClick));
        WaitFor(() => OpenForms().FirstOrDefault(f => f.Text == "Not Installed"));
    }

    [Fact]
    public void Firewall_RuleAddedThroughCmdOnce_ThenSilent()
    {
        var ensure = typeof(ClientForm).Assembly.GetType("FirewallHelper").GetMethod("EnsureUdpAppRulePromptedOnce");
        var sentinel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ElsatiaRemote", "RemoteClientTests.firewall.ok");
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            ensure.Invoke(null, ["RemoteClientTests"]); // no cmd.exe: no sentinel, so it asks again next start
            Assert.False(File.Exists(sentinel));
            // Puts the stubs folder four levels up from the test binaries first on PATH for the
            // calls that follow.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + Path.PathSeparator + path);
            ensure.Invoke(null, ["RemoteClientTests"]);
            var stamp = File.ReadAllText(sentinel);
            // Once the sentinel is written, a further call must not rewrite it.
            ensure.Invoke(null, ["RemoteClientTests"]);
            Assert.Equal(stamp, File.ReadAllText(sentinel));
        }
        finally
        {
            // Restores PATH and removes the sentinel, so the next run starts again with no
            // sentinel.
            Environment.SetEnvironmentVariable("PATH", path);
            File.Delete(sentinel);
        }
    }

    [Fact]
    public void Close_StopsKeepaliveAndReleasesTheSocket()
    {
        Start();
        Receive(out var client);
        _form.Invoke(new Action(_form.Close));
        Assert.True(_ui.Join(5000));
        using var rebound = new UdpClient(client); // throws while the client's socket is open
        _pi.Client.ReceiveTimeout = 1500;
        // Receive drains any packets already queued, then its 1.5 s timeout throws. This proves
        // nothing more arrives after the close, pings included.
        Assert.Throws<SocketException>(new Action(() => { while (true) Receive(out _); }));
    }

    /// <summary>Starts the program as its Main does and answers the pair-code dialog; null cancels it.</summary>
    private void Start(string pairCode = PairCode)
    {
        // [STAThread] has no effect when Main is invoked like this, so the thread is made STA
        // before it starts. It is a background thread, so a UI that never exits cannot keep the
        // test run alive.
        _ui = new Thread(() => typeof(ClientForm).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        var dialog = WaitFor(() => OpenForms().FirstOrDefault(f => f.Text == "Enter Pair Code"));
        _form = OpenForms().OfType<ClientForm>().Single();
        // Setting DialogResult on the modal dialog closes it with that result.
        dialog.Invoke(new Action(() =>
        {
            dialog.Controls.OfType<TextBox>().Single().Text = pairCode ?? "";
            dialog.DialogResult = pairCode == null ? DialogResult.Cancel : DialogResult.OK;
        }));
        if (pairCode != null) WaitUntil(() => Status().StartsWith("Pi: ")); // Start has run to its end
    }

    private static Form[] OpenForms()
    {
        // The UI thread can change Application.OpenForms while it is being copied; the copy then
        // throws and is retried.
        while (true)
            try { return Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { }
    }

    private T Field<T>(string name) => (T)typeof(ClientForm).GetField(name, Private).GetValue(_form);

    private string Status() => (string)_form.Invoke(new Func<string>(() => Field<Label>("_status").Text));

    private string Overlay() => (string)_form.Invoke(new Func<string>(() => Field<Label>("_overlay").Text));

    private Size ViewSize() => (Size)_form.Invoke(new Func<Size>(() => Field<PictureBox>("_view").Image?.Size ?? Size.Empty));

    /// <summary>Raises a Control event the way input does, through the OnXxx method of the form or a control on it.</summary>
    private void Raise(string method, EventArgs args, Control target = null) => _form.Invoke(new Action(() =>
        typeof(Control).GetMethod(method, Private, null, [args.GetType()], null).Invoke(target ?? _form, [args])));

    private byte[] Receive(out IPEndPoint from)
    {
        from = new IPEndPoint(IPAddress.Any, 0);
        // Blocks until a packet arrives or the socket's ReceiveTimeout throws SocketException.
        return _pi.Receive(ref from);
    }

    /// <summary>
    /// The next control event the client sends, with keepalive pings and, unless asked for, the moves that
    /// the pointer resting over the new window makes passed over.
    /// </summary>
    private byte[] NextEvent(byte skipped = 10)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < deadline;)
        {
            // Packets that do not open under _keys give null and are passed over, as are pings.
            // The 3 s deadline is checked only between receives.
            var payload = _keys.Open(Receive(out _));
            if (payload != null && payload[0] != skipped && (payload.Length != 1 || payload[0] != 0x63))
                return payload;
        }
        throw new TimeoutException("no control event");
    }

    private static byte[] Jpeg(int width, int height)
    {
        using var bmp = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bmp))
            g.DrawEllipse(Pens.Red, 0, 0, width - 1, height - 1);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
    }

    private static T WaitFor<T>(Func<T> probe) where T : class
    {
        T value = null;
        WaitUntil(() => (value = probe()) != null);
        return value;
    }

    private static void WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms for up to 5 s, then fails the test with "timed out".
        var deadline = DateTime.UtcNow.AddMilliseconds(5000);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }
}
