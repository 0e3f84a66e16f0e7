/*
 * Encrypts a stream into a self-describing container and decrypts it back. The container starts
 * with an unencrypted JSON EncryptInfo header, ended by a zero byte. The header holds the message,
 * the wrapped content key, the password hash, the salt and the initial vector. Sections follow,
 * each a 4-byte length and then an AES ciphertext. A random content key is wrapped with a key
 * derived from the password, and the password is checked against a stored hash before that key is
 * unwrapped. Each section's IV is built from the last plaintext bytes of the section before, so
 * sections must be decrypted in order.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelreLio.Sys.Logging;

namespace WelreLio.Core
{
  /// <summary>
  /// The header uses the JsonProperty names, so changing those names breaks reading existing files,
  /// while the C# field names can change freely.
  /// </summary>
  public class EncryptInfo
  {
    [JsonProperty("Version")]
    public int Version = 1;
    [JsonProperty("Message")]
    public string Message;
    [JsonProperty("Data1")]
    public byte[] EncryptedKey;
    [JsonProperty("Data2")]
    public byte[] HashedPassKey;
    [JsonProperty("Data3")]
    public byte[] Salt;
    [JsonProperty("Data4")]
    public byte[] InitialVector;

    /// <summary>
    /// Used by JsonConvert.DeserializeObject when the header is read back.
    /// </summary>
    public EncryptInfo()
    {
    }
    /// <summary>
    /// Creates a 32-byte random content key, a 16-byte salt and a 16-byte IV. The content key is
    /// encrypted with the 32-byte pass key under that IV, and only the key's ciphertext and the
    /// SHA-256 hash of the pass key are kept.
    /// </summary>
    public EncryptInfo(string message, string password)
    {
      Message = message;

      byte[] key = AesHelper.CreateKey();
      Salt = AesHelper.CreateSalt();
      InitialVector = AesHelper.CreateInitialVector();

      byte[] pass = AesHelper.GetPassKey(password, Salt); // Returns a 256 bits (32 bytes) pass key
      HashedPassKey = AesHelper.Hash(pass); // This is the hash of the passKey (a 256 bits key (32 bytes))

      EncryptedKey = AesHelper.Encrypt(key, pass, InitialVector);
    }

    /// <summary>
    /// The hash check runs first, so a wrong password surfaces as this exception before any attempt
    /// to decrypt the wrapped key.
    /// </summary>
    public byte[] GetKey(string password)
    {
      if (!VerifyPassword(password))
      {
        throw new Exception("Wrong password");
      }
      return AesHelper.Decrypt(EncryptedKey, GetPassKey(password), InitialVector);
    }
    private byte[] GetPassKey(string password)
    {
      return AesHelper.GetPassKey(password, Salt);
    }
    /// <summary>
    /// Re-derives the pass key from the stored salt and compares the SHA-256 hashes byte by byte.
    /// </summary>
    public bool VerifyPassword(string password)
    {
      byte[] pass = AesHelper.GetPassKey(password, Salt);
      return HashedPassKey.SequenceEqual(AesHelper.Hash(pass));
    }

  }
  public class AesHelper
  {
    /// <summary>
    /// The PBKDF2 iteration count. Changing it changes every derived pass key, so existing files
    /// would no longer verify.
    /// </summary>
    const int Iterations = 1000;

    /// <summary>
    /// Requires non-empty data, a 32-byte key and a 16-byte vector. Aes.Create defaults to CBC with
    /// PKCS7 padding, so a full block is added when the input is already aligned: 1,048,576 bytes
    /// become 1,048,592.
    /// </summary>
    public static byte[] Encrypt(byte[] data, byte[] key, byte[] vector)
    {
      if (data.Length == 0 || key.Length != 256 / 8 || vector.Length != 128 / 8)
      {
        throw new Exception("Invalid parameter");
      }

      byte[] encrypted = null;
      using (var aesAlg = System.Security.Cryptography.Aes.Create())
      using (MemoryStream memoryStream = new MemoryStream())
      using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, aesAlg.CreateEncryptor(key, vector), System.Security.Cryptography.CryptoStreamMode.Write))
      {
        cryptoStream.Write(data, 0, data.Length);
        // FlushFinalBlock writes the padded last block, so reading memoryStream before this call
        // would miss those bytes.
        cryptoStream.FlushFinalBlock();
        encrypted = memoryStream.ToArray();
      }
      return encrypted;
    }

    /// <summary>
    /// Applies the same parameter checks as Encrypt, then drains the plaintext through a 1024-byte
    /// buffer until Read returns 0.
    /// </summary>
    public static byte[] Decrypt(byte[] data, byte[] key, byte[] vector)
    {
      if (data.Length == 0 || key.Length != 256 / 8 || vector.Length != 128 / 8)
      {
        throw new Exception("Invalid parameter");
      }
      
      byte[] decrypted = null;
      using (var aesAlg = System.Security.Cryptography.Aes.Create())
      using (MemoryStream memoryStream = new MemoryStream(data))
      using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, aesAlg.CreateDecryptor(key, vector), System.Security.Cryptography.CryptoStreamMode.Read))
      using (MemoryStream result = new MemoryStream())
      {
        var buffer = new byte[1024];
        var read = -1;
        while ((read = cryptoStream.Read(buffer, 0, buffer.Length)) > 0)
        {
          result.Write(buffer, 0, read);
        }
        decrypted = result.ToArray();
      }
      return decrypted;
    }

    public static byte[] CreateKey()
    {
      return GetRandomBytes(256);
    }

    public static byte[] CreateSalt()
    {
      return GetRandomBytes(128);
    }
    public static byte[] CreateInitialVector()
    {
      return GetRandomBytes(128);
    }

    /// <summary>
    /// bitLength is in bits and is divided by 8, so 256 gives 32 bytes and 128 gives 16.
    /// </summary>
    static byte[] GetRandomBytes(int bitLength)
    {
      byte[] ba = new byte[bitLength / 8];
      using (var rnd = System.Security.Cryptography.RandomNumberGenerator.Create())
      {
        rnd.GetBytes(ba);
      }
      return ba;
    }

    /// <summary>
    /// Runs Rfc2898DeriveBytes over the UTF-8 bytes of the password with its default hash and
    /// returns 32 bytes.
    /// </summary>
    public static byte[] GetPassKey(string password, byte[] salt)
    { // The salt can be public
      System.Security.Cryptography.Rfc2898DeriveBytes pbkdf = new System.Security.Cryptography.Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, Iterations);
      return pbkdf.GetBytes(256 / 8);
    }
    public static byte[] Hash(byte[] input)
    {
      var sha = System.Security.Cryptography.SHA256.Create();
      return sha.ComputeHash(input);
    }


  }


  public static class Vault
  {
    public enum DecryptStatus
    {
      Unknown,
      Success,
      WrongPassword,
      UnsupportedVersion,
      MissingFile,
    }

    static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Vault");

    public const string DefaultExtension = ".brenc";
    public const int Version = 1;
    private const int DefaultSectionSize = 1024 * 1024;

    public static bool CreateEncryptedFile(string inputPath, string outputPath, string message, string password, int sectionSize = DefaultSectionSize)
    {
      if (!File.Exists(inputPath)) return false;
      using (var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
      using (var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
      {
        return WriteEncryptedStream(inputStream, outputStream, message, password, sectionSize);
      }
    }

    /// <summary>
    /// The header is written before the loop, so it holds the original IV even though the loop
    /// later overwrites encryptInfo.InitialVector in place through vector. The method returns true
    /// whenever it completes.
    /// </summary>
    public static bool WriteEncryptedStream(Stream inputStream, Stream outputStream, string message, string password, int sectionSize = DefaultSectionSize)
    {
      var encryptInfo = new EncryptInfo(message, password);

      // Write the encrypt info as an unencrypted JSON message and a 0 byte as terminator
      var infoString = JsonConvert.SerializeObject(encryptInfo);
      var infoBytes = Encoding.UTF8.GetBytes(infoString);
      outputStream.Write(infoBytes, 0, infoBytes.Length);
      var terminator = new byte[] { 0 };
      outputStream.Write(terminator, 0, terminator.Length);

      // Write the encrypted data for each part with a 4-byte Int32 header with the remaining size
      var buffer = new byte[sectionSize];
      // We keep a rolling vector to "connect" encrypted data from multiple blocks
      var vector = encryptInfo.InitialVector;
      // Must run before the loop, because GetKey decrypts with InitialVector and
      // SetVectorToLastBytes starts overwriting that array after the first section.
      var key = encryptInfo.GetKey(password);

      while (inputStream.CanRead)
      {
        var countRead = inputStream.Read(buffer, 0, sectionSize);
        if (countRead == 0)
        {
          break; // If we read 0 bytes, we must be at the end of the file
        }

        // A full read reuses buffer directly. A short read copies just the bytes read, so stale
        // bytes from the previous section are not encrypted.
        byte[] data = buffer;
        if (countRead != sectionSize)
        {
          data = new byte[countRead];
          for (int i = 0; i < countRead; i++) data[i] = buffer[i];
        }

        var encrypted = AesHelper.Encrypt(data, key, vector);
        // The length prefix is the ciphertext length in the machine byte order used by
        // BitConverter, which WriteDecryptedStream reads back the same way.
        var sizeInfoBytes = BitConverter.GetBytes(encrypted.Length);
        outputStream.Write(sizeInfoBytes, 0, sizeInfoBytes.Length);
        outputStream.Write(encrypted, 0, encrypted.Length);

        SetVectorToLastBytes(ref vector, data);
      }

      return true;
    }

    /// <summary>
    /// Copies the last vector.Length bytes of data into vector, aligned to the end, and fills the
    /// front with zeros when data is shorter. With a 16-byte vector and 10 data bytes, positions 0
    /// to 5 become 0 and positions 6 to 15 take data[0] to data[9].
    /// </summary>
    private static void SetVectorToLastBytes(ref byte[] vector, byte[] data)
    {
      for (int i = 0; i < vector.Length; i++)
      {
        if (data.Length + i - vector.Length < 0)
        {
          vector[i] = 0;
        }
        else
        {
          vector[i] = data[data.Length + i - vector.Length];
        }
      }
    }

    public static string GetMessage(string path)
    {
      using (var inputStream = new FileStream(path, FileMode.Open, FileAccess.Read))
      {
        return GetMessage(inputStream);
      }
    }

    /// <summary>
    /// Reads one byte at a time up to the zero terminator. At end of stream the fresh buffer stays
    /// 0, which also ends the loop, so a header with no terminator is parsed from whatever was
    /// read.
    /// </summary>
    public static string GetMessage(Stream inputStream)
    {
      var infoList = new List<byte>();
      // Read the encrypt info as a byte array, nullbyte is message terminator
      while(true)
      {
        var buffer = new byte[1];
        inputStream.Read(buffer, 0, 1);
        if (buffer[0] == 0)
        {
          break;
        }
        infoList.Add(buffer[0]);
      }
      var info = JsonConvert.DeserializeObject<EncryptInfo>(Encoding.UTF8.GetString(infoList.ToArray()))!;
      return info.Message;
    }

    /// <summary>
    /// The output file is deleted whenever the returned status is not Success, for example on a
    /// wrong password or an unsupported version.
    /// </summary>
    public static DecryptStatus CreateDecryptedFile(string inputPath, string outputPath, string password)
    {
      if (!File.Exists(inputPath)) return DecryptStatus.MissingFile;

      var status = DecryptStatus.Unknown;

      using (var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
      using (var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
      {
        status = WriteDecryptedStream(inputStream, outputStream, password);
      }

      // Clean up by deleting the file is decryption was unsuccessful
      if (status != DecryptStatus.Success)
      { 
        File.Delete(outputPath);
      }

      return status;
    }

    public static DecryptStatus WriteDecryptedStream(Stream inputStream, Stream outputStream, string password)
    {
      var infoList = new List<byte>();
      // Read the encrypt info as a byte array, null byte is message terminator
      while (true)
      {
        var buffer = new byte[1];
        inputStream.Read(buffer, 0, 1);
        if (buffer[0] == 0)
        {
          break;
        }
        infoList.Add(buffer[0]);
      }
      var info = JsonConvert.DeserializeObject<EncryptInfo>(Encoding.UTF8.GetString(infoList.ToArray()))!;
      
      // The password is checked before the version, so a file from a newer version opened with a
      // wrong password reports WrongPassword.
      if (!info.VerifyPassword(password))
      {
        logger.Info(LogMessage.Create("Failed to verify password"));
        return DecryptStatus.WrongPassword;
      }
      if (info.Version > Version)
      {
        logger.Info(LogMessage.Create($"encryptInfo.Version {info.Version} is greated than current version {Version}"));
        return DecryptStatus.UnsupportedVersion;
      }

      var buffer4 = new byte[4];

      // We keep a rolling vector to "connect" encrypted data from multiple blocks
      var vector = info.InitialVector;
      var key = info.GetKey(password);      

      while (inputStream.CanRead)
      {
        var countRead = inputStream.Read(buffer4, 0, 4);
        if (countRead == 0) // 0 bytes read is the end of stream
        {
          break;
        }
        
        if (countRead != 4)
        {
          throw new Exception("Expected size info could not be read");
        }
        
        var sectionSize = BitConverter.ToInt32(buffer4, 0);
        // Rejects non-positive sizes and, when the stream can seek, sizes larger than the bytes
        // left, before the section buffer is allocated.
        if (sectionSize <= 0 || (inputStream.CanSeek && sectionSize > inputStream.Length - inputStream.Position))
        {
          throw new Exception($"Invalid section size {sectionSize}");
        }
        var encrypted = new byte[sectionSize];
        // A single Read must return the whole section, so a stream that returns fewer bytes per
        // call fails here even if more data follows.
        countRead = inputStream.Read(encrypted, 0, sectionSize);
        if (countRead != sectionSize)
        {
          throw new Exception($"Failed to read all expected {sectionSize} bytes");
        }
        var decrypted = AesHelper.Decrypt(encrypted, key, vector);
        outputStream.Write(decrypted, 0, decrypted.Length);

        // Uses the decrypted plaintext, matching the encrypt side, so the next section's IV equals
        // the one it was encrypted with.
        SetVectorToLastBytes(ref vector, decrypted);
      }
      return DecryptStatus.Success;
    }
  }

}
