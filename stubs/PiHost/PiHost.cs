// Stand-in for the Pi host, the other end of RemoteClient's protocol. The real host captures its screen
// and injects the input it receives; it is not part of this project. This one, written from the client's
// code, prints a pair code, checks the client's hello and packets, prints the control events it receives,
// and sends back JPEG frames that it draws itself (the frame number and the last event it received).
// Usage: PiHost.exe [pairCode] [--port N]; it listens on UDP 127.0.0.1, port 50000 by default.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PiHost;

/// <summary>The keys both ends derive from one pair code, and the packets they seal with them.</summary>
public sealed class PairKeys
{
    public const byte ClientHello = 2, Data = 3, ChannelControl = 1, ChannelVideo = 2;
    private readonly byte[] _sessionKey, _encKey;

    public PairKeys(string pairCode)
    {
        _sessionKey = SHA256.HashData(Encoding.UTF8.GetBytes("ElsatiaRemote|" + pairCode));
        _encKey = SHA256.HashData([.. _sessionKey, (byte)'E', (byte)'N', (byte)'C']);
    }

    private byte[] Mac(byte[] packet)
    {
        using var h = new HMACSHA256(_sessionKey);
        return h.ComputeHash(packet, 0, packet.Length - 16).Take(16).ToArray();
    }

    /// <summary>True when the last 16 bytes are the truncated HMAC-SHA256 of the rest.</summary>
    public bool Verify(byte[] packet) => packet.Length >= 33 && Mac(packet).SequenceEqual(packet.Skip(packet.Length - 16));

    /// <summary>[type 3][sid 16][channel][nonce 12][cipher][tag 16][mac 16]</summary>
    public byte[] Seal(Guid sid, byte channel, byte[] payload)
    {
        var pkt = new byte[62 + payload.Length];
        pkt[0] = Data;
        sid.ToByteArray().CopyTo(pkt, 1);
        pkt[17] = channel;
        RandomNumberGenerator.Fill(pkt.AsSpan(18, 12));
        using (var aes = new AesGcm(_encKey))
            aes.Encrypt(pkt.AsSpan(18, 12), payload, pkt.AsSpan(30, payload.Length), pkt.AsSpan(30 + payload.Length, 16));
        Mac(pkt).CopyTo(pkt, pkt.Length - 16);
        return pkt;
    }

    /// <summary>The payload of a Data packet that passes the MAC and AES-GCM checks, else null.</summary>
    public byte[]? Open(byte[] pkt)
    {
        if (pkt.Length < 62 || pkt[0] != Data || !Verify(pkt)) return null;
        var payload = new byte[pkt.Length - 62];
        try
        {
            using var aes = new AesGcm(_encKey);
            aes.Decrypt(pkt.AsSpan(18, 12), pkt.AsSpan(30, payload.Length), pkt.AsSpan(30 + payload.Length, 16), payload);
            return payload;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}

public static class Host
{
    private static void Main(string[] args)
    {
        int port = 50000;
        string? code = null;
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--port") port = int.Parse(args[++i]); else code = args[i];
        code ??= Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

        var keys = new PairKeys(code);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Console.WriteLine($"Pair code: {code}   (listening on udp {udp.Client.LocalEndPoint})");

        IPEndPoint? client = null;
        Guid sid = Guid.Empty;
        string last = "none";
        uint frameId = 0;
        int dropped = 0;
        Timer? video = null;
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var pkt = udp.Receive(ref from);
            if (pkt.Length == 41 && pkt[0] == PairKeys.ClientHello)
            {
                if (!keys.Verify(pkt))
                {
                    Console.WriteLine($"rejected hello from {from} (wrong pair code)");
                    continue;
                }
                lock (udp)
                {
                    client = from;
                    sid = new Guid(pkt.Skip(1).Take(16).ToArray());
                }
                Console.WriteLine($"hello from {from}, session {sid}");
                // A few frames a second, each drawn with the last event received.
                video ??= new Timer(_ =>
                {
                    lock (udp)
                        foreach (var chunk in Chunks(++frameId, DrawFrame(frameId, last)))
                        {
                            var sealedChunk = keys.Seal(sid, PairKeys.ChannelVideo, chunk);
                            udp.Send(sealedChunk, sealedChunk.Length, client);
                        }
                }, null, 0, 200);
                continue;
            }

            var payload = keys.Open(pkt);
            if (payload == null || payload.Length == 0)
            {
                Console.WriteLine($"dropped packet from {from} ({++dropped} so far)");
                continue;
            }
            if (pkt[17] != PairKeys.ChannelControl) continue;
            var ev = Describe(payload);
            Console.WriteLine(ev);
            if (ev != "ping") lock (udp) last = ev;
        }
    }

    private static string Describe(byte[] p) => p[0] switch
    {
        1 or 2 when p.Length >= 3 => $"key {(p[0] == 1 ? "down" : "up")} scan 0x{p[1] | p[2] << 8:X2}",
        10 when p.Length >= 5 => $"mouse move {p[1] | p[2] << 8},{p[3] | p[4] << 8}",
        >= 11 and <= 16 => $"mouse {new[] { "left", "right", "middle" }[(p[0] - 11) / 2]} {((p[0] - 11) % 2 == 0 ? "down" : "up")}",
        17 when p.Length >= 3 => $"mouse wheel {(short)(p[1] | p[2] << 8)}",
        0x63 => "ping",
        _ => $"unknown event {p[0]}"
    };

    private static byte[] DrawFrame(uint frameId, string last)
    {
        using var bmp = new Bitmap(640, 360);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font(FontFamily.GenericSansSerif, 20))
        {
            g.Clear(Color.DarkSlateBlue);
            g.DrawString($"Pi stand-in, frame {frameId}\nlast event: {last}", font, Brushes.White, 20, 120);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
    }

    /// <summary>Video payloads: [30][frameId u32 LE][idx u16 LE][count u16 LE][data], about 1000 bytes of data each.</summary>
    public static IEnumerable<byte[]> Chunks(uint frameId, byte[] jpeg, int size = 1000)
    {
        int count = (jpeg.Length + size - 1) / size;
        for (int i = 0; i < count; i++)
            yield return [30, .. BitConverter.GetBytes(frameId), .. BitConverter.GetBytes((ushort)i), .. BitConverter.GetBytes((ushort)count),
                .. jpeg.Skip(i * size).Take(size)];
    }
}
