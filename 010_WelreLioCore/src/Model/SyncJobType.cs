using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum SyncJobType
    {
        /// <summary>
        /// Zero is ClientUpload, so a default job type reads as an upload.
        /// </summary>
        [Obfuscation(Exclude =true)]
	    ClientUpload = 0,
        [Obfuscation(Exclude =true)]
	    ClientDownload = 1,
        [Obfuscation(Exclude = true)]
        Delta = 2
    }
}
