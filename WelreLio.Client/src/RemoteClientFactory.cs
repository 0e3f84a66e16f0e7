/*
 * Builds a RemoteClient for a given endpoint and account. Each client gets a fresh HttpClient from
 * the injected factory, and all clients share the same platform info, connection manager,
 * availability checker and path resolver. The IClientLogic is not resolved in the constructor; it
 * is resolved on the first CreateRemoteClient call and then reused for every later client.
 */
using System;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.FileSystem;

namespace WelreLio.Client
{
	public sealed class RemoteClientFactory
	{
		private readonly Lazy<IClientLogic> lazyClientLogic;
		private readonly BackendPlatformInfo _backendPlatformInfo;
		private readonly IHttpClientFactory _httpClientFactory;
		private readonly IClientDataConnectionManager _clientDataConnectionManager;
		private readonly ServerAvailabilityChecker _serverAvailabilityChecker;
		private readonly CoreFilePathResolver _coreFilePathResolver;

		public RemoteClientFactory(
			BackendPlatformInfo backendPlatformInfo,
			IHttpClientFactory httpClientFactory,
			IClientDataConnectionManager clientDataConnectionManager,
			ServerAvailabilityChecker serverAvailabilityChecker,
			CoreFilePathResolver coreFilePathResolver, IDependencyResolver dependencyResolver)
		{
			_backendPlatformInfo = backendPlatformInfo;
			_httpClientFactory = httpClientFactory;
			_clientDataConnectionManager = clientDataConnectionManager;
			_serverAvailabilityChecker = serverAvailabilityChecker;
			_coreFilePathResolver = coreFilePathResolver;
			// Lazy<T> built with a factory is thread-safe by default, so concurrent first calls
			// resolve only once. If Resolve throws, that exception is cached and rethrown on every
			// later access to Value.
			lazyClientLogic = new Lazy<IClientLogic>(() =>
			{
				return dependencyResolver.Resolve<IClientLogic>();
			});
		}

		public RemoteClient CreateRemoteClient(Endpoint endpoint, Account account)
		{
			var httpClient = this._httpClientFactory.CreateClient();
			var clientLogic = lazyClientLogic.Value;

			var remoteClient = new RemoteClient(httpClient, _backendPlatformInfo, endpoint, clientLogic, _clientDataConnectionManager, account, _serverAvailabilityChecker, _coreFilePathResolver);
			return remoteClient;
		}

	}
}
