using System.Security.Cryptography;
using System.Text;

namespace WelreLio.Sys;

public static class GuidUtility
{
    /// <summary>
    /// The name-based (version 5, SHA-1) UUID of RFC 4122 for a name within a namespace id: the same
    /// inputs always give the same id.
    /// </summary>
    public static Guid Create(Guid namespaceId, string name)
    {
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var nsBytes = namespaceId.ToByteArray();
        SwapByteOrder(nsBytes);

        var data = new byte[nsBytes.Length + nameBytes.Length];
        Buffer.BlockCopy(nsBytes, 0, data, 0, nsBytes.Length);
        Buffer.BlockCopy(nameBytes, 0, data, nsBytes.Length, nameBytes.Length);
        var hash = SHA1.HashData(data);

        var guid = new byte[16];
        Array.Copy(hash, guid, 16);
        guid[6] = (byte)((guid[6] & 0x0F) | (5 << 4));
        guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
        SwapByteOrder(guid);
        return new Guid(guid);
    }

    // Guid.ToByteArray is little-endian in its first three fields; RFC 4122 works in network order.
    private static void SwapByteOrder(byte[] guid)
    {
        (guid[0], guid[3]) = (guid[3], guid[0]);
        (guid[1], guid[2]) = (guid[2], guid[1]);
        (guid[4], guid[5]) = (guid[5], guid[4]);
        (guid[6], guid[7]) = (guid[7], guid[6]);
    }

    /// <summary>
    /// The 22-character URL-safe base64 form of the id.
    /// </summary>
    public static string ToShortGuid(Guid guid) =>
        Convert.ToBase64String(guid.ToByteArray()).Replace('/', '_').Replace('+', '-').Substring(0, 22);

    /// <summary>
    /// Reads a short guid (or a plain guid string); throws <see cref="FormatException"/> for
    /// anything else.
    /// </summary>
    public static Guid ParseShortGuid(string shortGuid)
    {
        if (shortGuid == null)
            throw new FormatException("A short guid must not be null.");
        if (shortGuid.Length == 22)
        {
            try
            {
                return new Guid(Convert.FromBase64String(shortGuid.Replace('_', '/').Replace('-', '+') + "=="));
            }
            catch (FormatException)
            {
            }
        }
        if (Guid.TryParse(shortGuid, out var guid))
            return guid;
        throw new FormatException($"\"{shortGuid}\" is not a short guid.");
    }

    /// <summary>
    /// A new random id, for names of files and folders: its base64 form (a sync job's folder, see
    /// CoreFilePathResolver.GetSyncDir) holds no '/', which would put the folder in a sub-folder,
    /// or at the file system's root where the base64 begins with it.
    /// </summary>
    public static Guid GetFileSystemSafeGuid()
    {
        var guid = Guid.NewGuid();
        while (Convert.ToBase64String(guid.ToByteArray()).Contains('/'))
            guid = Guid.NewGuid();
        return guid;
    }
}

/// <summary>
/// Maps ids under one brain to ids under another: the old brain id becomes the new brain id, and
/// every other id is moved the same way, so ids that belonged together still do. The mapping is
/// its own inverse for the pair.
/// </summary>
public class GuidTransformer(Guid oldGuid, Guid newGuid)
{
    private readonly byte[] _mask = Xor(oldGuid.ToByteArray(), newGuid.ToByteArray());

    public Guid GetGuid(Guid guid) => guid == Guid.Empty ? guid : new Guid(Xor(guid.ToByteArray(), _mask));

    private static byte[] Xor(byte[] a, byte[] b)
    {
        var result = new byte[a.Length];
        for (int i = 0; i < a.Length; i++)
            result[i] = (byte)(a[i] ^ b[i]);
        return result;
    }
}
