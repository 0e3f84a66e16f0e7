/*
 * Holds the metadata of one diagnostic report, which is saved under the name in FILE_NAME, and
 * each property is serialized under its own name. The parameterless constructor leaves every
 * property at its default. The other constructor stamps a new Id, the current schema version, the
 * UTC creation time, and client and operating system details taken from BackendPlatformInfo.
 */
using System;
using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Diagnostics
{
    public sealed class DiagnosticReport
    {
        public const int SCHEMA_VERSION = 1;
        public const string FILE_NAME = "DiagnosticReport.json";

        public DiagnosticReport()
        {
        }

        /// <summary>
        /// UserComment and ActiveUserId are not set by either constructor, so the caller must
        /// assign them.
        /// </summary>
        public DiagnosticReport(BackendPlatformInfo backendPlatformInfo)
        {
            Id = Guid.NewGuid();
            ReportSchemaVersion = SCHEMA_VERSION;
            ReportDateTime = DateTime.UtcNow;
            ClientVersion = backendPlatformInfo.ApplicationVersion.ToString();
            OperatingSystemType = backendPlatformInfo.OsType;
            OperatingSystemDescription = backendPlatformInfo.OsTypeString;
        }

        [DataMember(Name = nameof(Id))]
        public Guid Id { get; set; }

        [DataMember(Name = nameof(UserComment))]
        public string UserComment { get; set; }

        [DataMember(Name = nameof(OperatingSystemDescription))]
        public string OperatingSystemDescription { get; set; }

        [DataMember(Name = nameof(OperatingSystemType))]
        public OsType OperatingSystemType { get; set; }


        [DataMember(Name = nameof(ActiveUserId))]
        public Guid ActiveUserId { get; set; }

        [DataMember(Name = nameof(ReportDateTime))]
        public DateTime ReportDateTime { get; set; }

        [DataMember(Name = nameof(ReportSchemaVersion))]
        public int ReportSchemaVersion { get; set; }

        [DataMember(Name = nameof(ClientVersion))]
        public string ClientVersion { get; set; }
    }
}
