// Stand-in for the .NET members that net48 lacks and ClientForm calls: AesGcm (real AES-GCM, handed on to
// BouncyCastle), HashAlgorithm.TryComputeHash (span form), Guid.TryWriteBytes(Span<byte>) and
// Environment.TickCount64. Compiled into the client and the stand-in host; only the members they call.
using System.Diagnostics;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;

    public AesGcm(byte[] key) => _key = (byte[])key.Clone();

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        var output = Run(true, nonce, tag.Length, associatedData, plaintext.ToArray());
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        try
        {
            Run(false, nonce, tag.Length, associatedData, input).CopyTo(plaintext);
        }
        catch (InvalidCipherTextException e)
        {
            // Throws plain CryptographicException here; .NET 8 and later throw its subclass
            // AuthenticationTagMismatchException.
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", e);
        }
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, int tagLen, ReadOnlySpan<byte> associatedData, byte[] input)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        // Any nonce length goes on to BouncyCastle, which accepts lengths other than 12 bytes;
        // .NET's AesGcm throws ArgumentException for any nonce that is not 12 bytes.
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), tagLen * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, n);
        return output;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}

internal static class Net48Shims
{
    public static bool TryComputeHash(this HashAlgorithm hash, ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten)
    {
        var result = hash.ComputeHash(source.ToArray());
        bytesWritten = result.Length <= destination.Length ? result.Length : 0;
        return result.AsSpan().TryCopyTo(destination);
    }

    public static bool TryWriteBytes(this Guid guid, Span<byte> destination) => guid.ToByteArray().AsSpan().TryCopyTo(destination);

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}
