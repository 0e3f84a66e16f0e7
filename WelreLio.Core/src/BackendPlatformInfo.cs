using System;
using System.Reflection;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace WelreLio.Core
{
  public sealed class BackendPlatformInfo
  {
    private static readonly Guid machineIdNamespace;

    public static bool IsMacOrIos { get; }
    public static bool IsWindows { get; }
    public static bool IsLinux { get; }
    public static bool IsWindows7OrEarlier { get; }
    public static bool IsAndroid { get; }
    public static bool IsIos { get; }

    public bool IsUnsupportedOs
    {
      get
      {
        if( IsWindows7OrEarlier )
          return true;

        if( IsWindows && OsVersion.Major == 8 && OsVersion.Minor < 1 ) // Windows 8.1 (8.0 was released first)
          return true;

        if( IsMacOrIos && OsVersion.Major != 0 && ( OsVersion.Major < 10 || ( OsVersion.Major == 10 && OsVersion.Minor < 13 ) ) )
          return true;

        return false;
      }
    }

    static BackendPlatformInfo()
    {
      machineIdNamespace = Guid.Parse( "0df5f067-5d0d-46b6-9505-9c73b2be70ce" );
      IsMacOrIos = OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() || OperatingSystem.IsIOS();
      IsWindows = OperatingSystem.IsWindows();
      IsLinux = OperatingSystem.IsLinux();
      IsWindows7OrEarlier = IsWindows && Environment.OSVersion.Version.Major <= 6 && Environment.OSVersion.Version.Minor <= 1; // Vista is (major 6, minor 0)
      IsAndroid = OperatingSystem.IsAndroid();
      IsIos = OperatingSystem.IsIOS();
    }

    public string MachineSignature { get; }
    public Guid MachineId { get; }
    public Version ApplicationVersion { get; }
    public EnvironmentType EnvironmentType { get; }
    public static bool DisableBackgroundTasks { get; set; }

    public static bool IsDebug
    {
      get
      {
#if DEBUG
        return true;
#else
        return false;
#endif
      }
    }

    public OsType OsType { get; }

    public string OsTypeString
    {
      get
      {
        switch( OsType )
        {
          case OsType.Android:
            return "Android";
          case OsType.Ios:
            return "iOS";
          case OsType.Linux:
            return "Linux";
          case OsType.MacOs:
            return "macOS";
          case OsType.Windows:
            return "Windows";
          default:
            return "Unknown";
        }
      }
    }

    public Version OsVersion { get; }
    public string OsVersionString { get; }
    public string DeviceName { get; }

    public bool IsVulcan => EnvironmentType == EnvironmentType.VulcanClient || EnvironmentType == EnvironmentType.VulcanApi;
    public bool IsCerebro => EnvironmentType == EnvironmentType.Cerebro;
    public bool IsDeku => EnvironmentType == EnvironmentType.DekuClient;

    public bool IsDekuMobile => IsDeku && ( OsType == OsType.Android || OsType == OsType.Ios );
    public bool IsDekuDesktop => IsDeku && !IsDekuMobile;

    public bool IsDekuMacOs => IsDeku && OsType == OsType.MacOs;
    public bool IsDekuWindows => IsDeku && OsType == OsType.Windows;
    public bool IsDekuLinux => IsDeku && OsType == OsType.Linux;

    public bool IsElectron { get; set; } = false;
    public bool IsMultiCircuit => IsElectron; // Combining these concepts, at least all Circuits we we publish are also Electron

    public InstallerType InstallerType { get; set; }
    public bool UseCompiledDbModels
    {
      get { return false; }
    }
    public bool HideLinksForPurchasing => IsDeku && ( OsType == OsType.Android || OsType == OsType.Ios );

    public bool EnableInAppPurchasing => IsDeku && OsType == OsType.Ios;

    public DateTime BuildDate { get; private set; }


    private BackendPlatformInfo( string machineSignature, Guid machineId, Version applicationVersion, EnvironmentType environmentType, OsType osType, Version osVersion, string osVersionString, string deviceName, Assembly callingAssembly )
    {
      MachineSignature = machineSignature;
      MachineId = machineId;
      ApplicationVersion = applicationVersion;
      EnvironmentType = environmentType;
      OsType = osType;
      OsVersion = osVersion;
      OsVersionString = osVersionString;
      DeviceName = deviceName;
      BuildDate = BuildInfoUtility.GetBuildDate( callingAssembly );
    }

    public static BackendPlatformInfo Create( string machineSignature, Version applicationVersion, EnvironmentType environmentType, OsType osType, Version osVersion, string osVersionString, string deviceName )
    {
      Guid machineId = GuidUtility.Create( machineIdNamespace, machineSignature );

      Assembly callingAssembly = Assembly.GetCallingAssembly();
      return new BackendPlatformInfo( machineSignature, machineId, applicationVersion, environmentType, osType, osVersion, osVersionString, deviceName, callingAssembly );
    }
  }
}
