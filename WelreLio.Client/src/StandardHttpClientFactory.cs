/*
 * Creates a new HttpClient on each call. When CoreSettings.UseProxy is set, the client is routed
 * through a proxy with credentials; either way it gets a two-minute timeout.
 */
using System.Net;
using WelreLio.Sys.Logging;

namespace WelreLio.Client
{
	public sealed class StandardHttpClientFactory : IHttpClientFactory
	{
		private readonly CoreSettings coreSettings;

		private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.StandardHttpClientFactory");
		public StandardHttpClientFactory(CoreSettings coreSettings)
		{
			this.coreSettings = coreSettings;
		}
		
		public HttpClient CreateClient()
		{
			HttpClient httpClient;
			if (this.coreSettings.UseProxy)
			{
				try
				{
					// The proxy is given as address:port text. If building it throws, the error is
					// logged and a plain HttpClient without these proxy settings is returned, so a
					// bad proxy setting does not stop client creation.
					string proxyStr = string.Format("{0}:{1}", coreSettings.ProxyAddress, coreSettings.ProxyPort);

					var credentials = new NetworkCredential(this.coreSettings.ProxyUsername, this.coreSettings.ProxyPassword);
					var proxyObject = new WebProxy(proxyStr, false)
					{
						Credentials = credentials
					};
					// The same username and password are set both on the WebProxy and as
					// DefaultProxyCredentials.
					httpClient = new HttpClient(new HttpClientHandler()
					{
						Proxy = proxyObject,
						PreAuthenticate = true,
						UseDefaultCredentials = false,
						DefaultProxyCredentials = new System.Net.NetworkCredential(this.coreSettings.ProxyUsername, this.coreSettings.ProxyPassword),
					});
				}
				catch (Exception ex)
				{
					logger.Error(LogMessage.Create($"Failed to setup proxy. Exception: {ex}"));
					httpClient = new HttpClient();
				}
			}
			else
			{
				httpClient = new HttpClient();
			}

			httpClient.Timeout = TimeSpan.FromMinutes(2);
			return httpClient;
		}
	}
}
