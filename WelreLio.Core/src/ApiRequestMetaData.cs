/*
 * Produces the encrypted metadata sent with an API request. The static constructor derives one
 * HMAC key per process; Encrypt draws a fresh request id, signs the request with GenerateMac,
 * fills a metadata object from BackendPlatformInfo and encrypts its JSON with PasswordCipher under
 * the seed string, which Decrypt also uses to reverse it.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using WelreLio.Core.Model;

namespace WelreLio.Core
{
  public sealed class ApiRequestMetaData
  {
    private static readonly string keyStart;
    private static readonly byte[] key;

    [JsonProperty( Required = Required.Always, PropertyName = "RequestId" )]
    public Guid RequestId { get; set; }

    [JsonProperty( Required = Required.Always, PropertyName = "SessionId" )]
    public Guid SessionId { get; set; }

    [JsonProperty( Required = Required.Always, PropertyName = "Mac" )]
    public string Mac { get; set; }

    [JsonProperty( Required = Required.Always, PropertyName = "MachineId" )]
    public Guid MachineId { get; set; }

    [JsonProperty( Required = Required.Always, PropertyName = "ApplicationVersion" )]
    public string ApplicationVersionString
    {
      get
      {
        return ApplicationVersion.ToString();
      }
      set
      {
        ApplicationVersion = Version.Parse( value );
      }
    }

    [JsonIgnore]
    public Version ApplicationVersion { get; private set; }

    [JsonProperty( Required = Required.Always, PropertyName = "OsType" )]
    public OsType OsType { get; set; }

    [JsonProperty( Required = Required.Always, PropertyName = "OsVersion" )]
    public string OsVersionString
    {
      get
      {
        return OsVersion.ToString();
      }
      set
      {
        OsVersion = Version.Parse( value );
      }
    }

    [JsonIgnore]
    public Version OsVersion { get; private set; }

    [JsonProperty( Required = Required.Always, PropertyName = "OsDescription" )]
    public string OsDescription { get; set; }

    /// <summary>
    /// Unlike the other properties, InstallerType is optional when deserializing.
    /// </summary>
    [JsonProperty( PropertyName = "InstallerType" )]
    public InstallerType InstallerType { get; set; }

    static ApiRequestMetaData()
    {
      keyStart = "YOUR_API_KEY_SEED_PLACEHOLDER";
      StringBuilder start = new StringBuilder( keyStart );
      int multiplierIndex = 0;

      string multipliers = "YOUR_MULTIPLIERS_PLACEHOLDER";

      // Runs five times, for 5425, 5096, 4767, 4438 and 4109, appending each number and then the
      // next character of multipliers, which must therefore hold at least five characters.
      for( int i = 5425; i > 4000; i -= 329 )
      {
        start.Append( i.ToString() );
        start.Append( multipliers[ multiplierIndex ] );

        multiplierIndex++;
      }


      key = Encoding.UTF8.GetBytes( start.ToString() );
    }

    public static string GenerateMac( Guid requestId, string httpMethod, Uri uri, DateTimeOffset dateTime, string contentHash )
    {
      using( HMACSHA256 hmac = new HMACSHA256( key ) )
      {
        // The timestamp uses the offset's own clock time, so the same instant under another offset
        // gives a different MAC; the whole message is lower-cased, so method and path case do not
        // matter.
        string message = requestId.ToString() + httpMethod + uri.AbsolutePath + dateTime.ToString( "yyyyMMddHHmmss", CultureInfo.InvariantCulture ) + contentHash;

        message = message.ToLower( CultureInfo.InvariantCulture );

        byte[] messageBytes = Encoding.UTF8.GetBytes( message );

        // Yields 64 lowercase hex characters.
        return BitConverter.ToString( hmac.ComputeHash( messageBytes ) ).Replace( "-", "" ).ToLower( CultureInfo.InvariantCulture );
      }
    }

    public static string Decrypt( string encryptedData )
    {
      return PasswordCipher.Decrypt( encryptedData, keyStart );
    }

    public static string Encrypt( BackendPlatformInfo backendPlatformInfo, string httpMethod, Uri uri, Guid sessionId, DateTimeOffset dateTime, string contentHash )
    {
      // A new id on each call, so two requests with identical content still carry different MACs.
      Guid requestId = Guid.NewGuid();
      string mac = GenerateMac( requestId, httpMethod, uri, dateTime, contentHash );
      string apiMetaDataJson = JsonConvert.SerializeObject(
        new ApiRequestMetaData
        {
          RequestId = requestId,
          SessionId = sessionId,
          Mac = mac,
          MachineId = backendPlatformInfo.MachineId,
          ApplicationVersion = backendPlatformInfo.ApplicationVersion,
          OsType = backendPlatformInfo.OsType,
          OsVersion = backendPlatformInfo.OsVersion,
          OsDescription = backendPlatformInfo.OsVersionString,
          InstallerType = backendPlatformInfo.InstallerType
        } );
      string apiMetaDataBase64 = PasswordCipher.Encrypt( apiMetaDataJson, keyStart );
      return apiMetaDataBase64;
    }
  }
}
