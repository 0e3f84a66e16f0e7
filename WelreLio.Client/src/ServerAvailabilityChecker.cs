/*
 * Tracks, per endpoint id, whether a backend answers, caching the last result and its time so most
 * calls need no network traffic. InitializeAsync must run first: it supplies the IClientLogic and
 * HttpClient used by every probe, seeds entries for known endpoints, makes the default endpoint
 * active and starts a background loop. That loop forces a fresh probe of the active endpoint every
 * two minutes. IsServerAvailableAsync allows only one probe per endpoint at a time by using a
 * semaphore; Dispose stops the loop and disposes those semaphores.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client
{
	public class ServerAvailabilityChecker : IDisposable
	{
		/// <summary>
		/// All three values are in milliseconds: two minutes between loop passes, ten seconds
		/// during which a failed result is reused, and five seconds allowed per probe request.
		/// </summary>
		private const int SERVER_AVAILABILITY_CHECK_INTERVAL = 120_000;
		private const int CONFIRM_SERVER_AVAILABILITY_INTERVAL = 10_000;
		private const int TIMEOUT_LENGTH = 5_000;

		private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.ServerAvailabilityChecker");

		private class ServerAvailabilityInfo: IDisposable
		{
			public SemaphoreSlim Semaphore { get; } = new(1, 1);
			public bool IsAvailable { get; set; }
			public bool IsDisposed { get; private set; }

			public void Dispose()
			{
				IsDisposed = true;
				Semaphore.Dispose();
			}

			/// <summary>
			/// MinValue makes the first check of a new entry always due.
			/// </summary>
			public DateTime LastCheckDateTime { get; set; } = DateTime.MinValue;
		}

		public ServerAvailabilityChecker(IHttpClientFactory httpClientFactory)
		{
			_httpClientFactory = httpClientFactory;
		}

		private readonly IHttpClientFactory _httpClientFactory;
		private IClientLogic _clientLogic;
		private HttpClient _httpClient;

		private ConcurrentDictionary<Guid, ServerAvailabilityInfo> _serverAvailabilityInfoDict = new();

		private Guid _activeEndpointId;
		/// <summary>
		/// The background loop reads this only between delays, so after Dispose the loop may keep
		/// waiting for up to two minutes before it exits.
		/// </summary>
		private bool _stopMonitoringServerAvailability;

		public async Task InitializeAsync(IClientLogic clientLogic)
		{
			_clientLogic = clientLogic;

			this._httpClient = this._httpClientFactory.CreateClient();

			var endpoints = await _clientLogic.GetEndpointsAsync();
			foreach (var endpoint in endpoints)
			{
				_serverAvailabilityInfoDict.TryAdd(endpoint.Id, new ServerAvailabilityInfo());
			}

			var defaultEndpoint = await _clientLogic.GetDefaultEndpointAsync();
			if (defaultEndpoint != null)
			{
				_activeEndpointId = defaultEndpoint.Id;
			}

			_ = Task.Run(async () =>
			{
				try
				{
					while (!_stopMonitoringServerAvailability)
					{
						// The active id is read again on each pass, so SetActiveEndpointId takes
						// effect on the next pass. Guid.Empty means there is no endpoint to check.
						// An exception escaping a pass is logged and ends monitoring for good.
						var endpointId = _activeEndpointId;
						if (endpointId != Guid.Empty)
						{
							_serverAvailabilityInfoDict.TryAdd(endpointId, new ServerAvailabilityInfo());
							if (_serverAvailabilityInfoDict.TryGetValue(endpointId, out var info))
							{
								if (DateTime.UtcNow - info.LastCheckDateTime > TimeSpan.FromMilliseconds(CONFIRM_SERVER_AVAILABILITY_INTERVAL))
								{
									await IsServerAvailableAsync(endpointId, forceCallToServer: true);
								}
							}
						}

						await Task.Delay(SERVER_AVAILABILITY_CHECK_INTERVAL);
					}
				}
				catch (Exception ex)
				{
					logger.Error(LogMessage.Create($"Error in server availability monitoring. \nException: {ex}"));
				}
			});
		}

		public Guid ActiveEndpointId => _activeEndpointId;

		public void SetActiveEndpointId(Guid endpointId)
		{
			_activeEndpointId = endpointId;
		}

		public async Task<bool> IsServerAvailableAsync(Guid endpointId, bool forceCallToServer = false)
		{
			var sw = Stopwatch.StartNew();

			if (!_serverAvailabilityInfoDict.TryGetValue(endpointId, out var serverAvailabilityInfo))
			{
				serverAvailabilityInfo = new ServerAvailabilityInfo();
				_serverAvailabilityInfoDict.TryAdd(endpointId, serverAvailabilityInfo);
			}

			// Without force, a cached true is returned at once and stays true until a forced probe
			// says otherwise. A false younger than ten seconds is also returned as is. Example: a
			// probe fails at t=0; a call at t=4s returns false with no network traffic, and a call
			// at t=12s probes again.
			if (!forceCallToServer)
			{
				if (serverAvailabilityInfo.IsAvailable)
				{
					return true;
				}
				if (DateTime.UtcNow - serverAvailabilityInfo.LastCheckDateTime < TimeSpan.FromMilliseconds(CONFIRM_SERVER_AVAILABILITY_INTERVAL))
				{
					return false;
				}
			}

			await serverAvailabilityInfo.Semaphore.WaitAsync();
			try
			{
				// This check is repeated under the semaphore so that callers queued behind a
				// running probe reuse its result instead of probing again.
				if (!forceCallToServer)
				{
					if (serverAvailabilityInfo.IsAvailable)
					{
						return true;
					}
					if (DateTime.UtcNow - serverAvailabilityInfo.LastCheckDateTime < TimeSpan.FromMilliseconds(CONFIRM_SERVER_AVAILABILITY_INTERVAL))
					{
						return false;
					}
				}

				var endpoint = await _clientLogic.GetEndpointByIdAsync(endpointId);
				logger.Debug(LogMessage.Create("Checking server availability... [Endpoint: " + endpoint.Value + "]"));

				bool serverAvailable = false;
				try
				{
					// The DNS lookup runs only when the endpoint was last seen down. A lookup
					// failure falls into the catch below and counts as unavailable.
					if (!serverAvailabilityInfo.IsAvailable)
					{
						await System.Net.Dns.GetHostEntryAsync(Sys.Utils.GetDomain(endpoint.Value));
					}

					var url = string.Join("/", endpoint.Value.TrimEnd('/'), "ServerLogic/IsAvailable");

					using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_LENGTH)))
					{
						try
						{
							var result = await this._httpClient.GetAsync(url, cts.Token);
							// Only HTTP 200 counts as available. Hitting the five-second limit
							// surfaces as TaskCanceledException.
							serverAvailable = result.StatusCode == System.Net.HttpStatusCode.OK;
						}
						catch (TaskCanceledException)
						{
							logger.Info(LogMessage.Create("Server check timed out."));
							serverAvailable = false;
						}
						logger.Debug(LogMessage.Create($"Server available: {serverAvailable} [Endpoint: {endpoint.Value}]"));
					}
				}
				catch (Exception ex)
				{
					logger.Info(LogMessage.Create("Server unavailable due to exception: " + ex.Message));
				}
				finally
				{
					// This runs whether the probe succeeded or threw, so a failed probe also
					// starts the ten-second window.
					serverAvailabilityInfo.LastCheckDateTime = DateTime.UtcNow;
					serverAvailabilityInfo.IsAvailable = serverAvailable;
				}

				logger.Debug(LogMessage.Create($"Server check {serverAvailable} via remote query complete in {sw.ElapsedMilliseconds} ms."));

				return serverAvailable;
			}
			catch (Exception ex)
			{
				logger.Error(LogMessage.Create($"Error checking if server is available. \nException: {ex}"));
				// Reached when fetching the endpoint fails, including when InitializeAsync has not
				// run. The previous cached value is returned and the check time is left unchanged.
				return serverAvailabilityInfo.IsAvailable;
			}
			finally
			{
				// After Dispose the semaphore is already disposed, and releasing it would throw
				// ObjectDisposedException.
				if (!serverAvailabilityInfo.IsDisposed)
				{
					serverAvailabilityInfo.Semaphore.Release();
				}
			}
		}

		public void Dispose()
		{
			_stopMonitoringServerAvailability = true;
			foreach (var serverAvailability in _serverAvailabilityInfoDict.Values)
			{
				serverAvailability.Dispose();
			}
		}
	}
}
