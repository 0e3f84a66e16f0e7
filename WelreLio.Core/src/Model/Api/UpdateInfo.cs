/*
 * Describes an available update. IsRequired marks the version, the primary download link and the
 * message as mandatory, while the second link, the download page and the feed URL may be absent.
 */
using System;
using System.Runtime.Serialization;

namespace WelreLio.Core.Model.Api
{
    public class UpdateInfo
    {
        [DataMember(Name = "Version", IsRequired = true)]
        public Version Version { get; set; }

        [DataMember(Name = "DownloadLink", IsRequired = true)]
        public string DownloadLink { get; set; }

        [DataMember(Name = "DownloadLink2", IsRequired = false)]
        public string DownloadLink2 { get; set; }

        [DataMember(Name = "Message", IsRequired = true)]
        public string Message { get; set; }

        [DataMember(Name = "DownloadPage", IsRequired = false)]
        public string DownloadPage { get; set; }

        [DataMember(Name = "FeedUrl", IsRequired = false)]
        public string FeedUrl { get; set; }
    }
}
