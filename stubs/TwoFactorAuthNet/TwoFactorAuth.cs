// Stand-in for the TwoFactorAuthNet package (time-based one-time passwords), which no registry serves here.
// A small working replacement written from its callers: RFC 6238 TOTP over RFC 4226 HOTP with
// base32 secrets, the otpauth:// text for authenticator QR codes, and code verification.
using System.Security.Cryptography;
using System.Text;

namespace TwoFactorAuthNet;

/// <summary>Hash used for the one-time codes.</summary>
public enum Algorithm
{
    SHA1,
    SHA256,
    SHA512
}

/// <summary>Creates TOTP secrets, the authenticator QR text for them, and checks codes.</summary>
public class TwoFactorAuth
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public string Issuer { get; }
    public int Digits { get; }
    public int Period { get; }
    public Algorithm Algorithm { get; }

    public TwoFactorAuth(string issuer = null, int digits = 6, int period = 30, Algorithm algorithm = Algorithm.SHA1)
    {
        if (digits <= 0) throw new ArgumentOutOfRangeException(nameof(digits));
        if (period <= 0) throw new ArgumentOutOfRangeException(nameof(period));
        Issuer = issuer;
        Digits = digits;
        Period = period;
        Algorithm = algorithm;
    }

    /// <summary>A random base32 secret of the given size in bits (rounded up to whole bytes).</summary>
    public string CreateSecret(int bits = 80)
    {
        if (bits <= 0) throw new ArgumentOutOfRangeException(nameof(bits));
        return Base32Encode(RandomNumberGenerator.GetBytes((bits + 7) / 8));
    }

    /// <summary>The code for the secret at the given time (now when null).</summary>
    public string GetCode(string secret, DateTimeOffset? time = null)
        => GetCodeForCounter(Base32Decode(secret), GetCounter(time ?? DateTimeOffset.UtcNow));

    /// <summary>True when the code matches the secret within discrepancy periods either side of now.</summary>
    public bool VerifyCode(string secret, string code, int discrepancy = 1, DateTimeOffset? time = null)
    {
        if (string.IsNullOrEmpty(secret) || code == null) return false;
        code = code.Replace(" ", "");
        byte[] key = Base32Decode(secret);
        long counter = GetCounter(time ?? DateTimeOffset.UtcNow);
        bool match = false;
        for (long i = -discrepancy; i <= discrepancy; i++)
        {
            var expected = Encoding.ASCII.GetBytes(GetCodeForCounter(key, counter + i));
            match |= CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(code));
        }
        return match;
    }

    /// <summary>The otpauth:// key URI that authenticator apps read from a QR code.</summary>
    public string GetQrText(string label, string secret)
    {
        string name = string.IsNullOrEmpty(Issuer) ? label : Issuer + ":" + label;
        var text = new StringBuilder("otpauth://totp/").Append(Uri.EscapeDataString(name))
            .Append("?secret=").Append(Uri.EscapeDataString(secret));
        if (!string.IsNullOrEmpty(Issuer)) text.Append("&issuer=").Append(Uri.EscapeDataString(Issuer));
        text.Append("&period=").Append(Period).Append("&algorithm=").Append(Algorithm).Append("&digits=").Append(Digits);
        return text.ToString();
    }

    private long GetCounter(DateTimeOffset time) => time.ToUnixTimeSeconds() / Period;

    private string GetCodeForCounter(byte[] key, long counter)
    {
        byte[] message = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(message);
        byte[] hash = Algorithm switch
        {
            Algorithm.SHA256 => HMACSHA256.HashData(key, message),
            Algorithm.SHA512 => HMACSHA512.HashData(key, message),
            _ => HMACSHA1.HashData(key, message),
        };
        int offset = hash[^1] & 0x0f;
        long binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % (long)Math.Pow(10, Digits)).ToString().PadLeft(Digits, '0');
    }

    internal static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bitsLeft = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bitsLeft += 8;
            while (bitsLeft >= 5)
            {
                sb.Append(Base32Alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                bitsLeft -= 5;
            }
        }
        if (bitsLeft > 0) sb.Append(Base32Alphabet[(buffer << (5 - bitsLeft)) & 31]);
        return sb.ToString();
    }

    internal static byte[] Base32Decode(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bitsLeft = 0;
        foreach (char c in text.TrimEnd('=').ToUpperInvariant())
        {
            int value = Base32Alphabet.IndexOf(c);
            if (value < 0) throw new FormatException($"'{c}' is not a base32 character.");
            buffer = (buffer << 5) | value;
            bitsLeft += 5;
            if (bitsLeft >= 8)
            {
                bytes.Add((byte)(buffer >> (bitsLeft - 8)));
                bitsLeft -= 8;
            }
        }
        return bytes.ToArray();
    }
}
