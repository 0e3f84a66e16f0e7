/*
 * Keeps the server told which account is active and tracks whether that account exceeds its
 * license. The constructor subscribes to account changes and starts a background loop that reports
 * the current account as active at once and then every two minutes. When a reply flips the license
 * flag, the id is added to or removed from a set and AccountStatusChanged is raised. Switching
 * accounts and ShutdownAsync report the old account as inactive.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client
{
	public sealed class AccountStatusUpdater
	{
		private bool isShutdown = false;
		private Guid lastAccountId = Guid.Empty;
		private HashSet<Guid> disabledUsers = new HashSet<Guid>();

		public EventHandler<AccountStatusEventArgs>? AccountStatusChanged;

		private static readonly ILogger logger = LogManager.GetLogger(typeof(AccountStatusUpdater).FullName!);
		private static readonly TimeSpan TIMER_DELAY = TimeSpan.FromMinutes(2);

		private readonly IClientLogic clientLogic;
		private readonly EventBus _eventBus;

		public AccountStatusUpdater(IClientLogic clientLogic, EventBus eventBus)
		{
			this.clientLogic = clientLogic;
			_eventBus = eventBus;

			// Only a concrete ClientLogic supplies the ClientId needed to subscribe, so any other
			// IClientLogic makes the constructor throw before the loop starts.
			if (clientLogic is ClientLogic concreteClientLogic)
			{
				_eventBus.SubscribeToAccountChanged(concreteClientLogic.ClientId, this.AccountChangedHandlerAsync);
			}
			else
				throw new Exception("AccountStatusUpdater requires IClientLogic to be an instance of ClientLogic");

			RunLoop();
		}

		private async Task AccountChangedHandlerAsync(object? sender, AccountChangedEventArgs e)
		{
			// Guid.Empty means no account, so a first sign-in skips the disconnect; the old
			// account is marked inactive before the loop starts reporting the new one.
			if (e.OldUserId != Guid.Empty)
				await DisconnectFromAccountAsync(e.OldUserId);
			lastAccountId = e.NewUserId;
		}

		public async Task ShutdownAsync()
		{
			// The loop sees this flag only after its delay, so it can keep running for up to two
			// minutes after shutdown.
			isShutdown = true;
			if (lastAccountId != Guid.Empty)
				await DisconnectFromAccountAsync(lastAccountId);
		}

		private async Task DisconnectFromAccountAsync(Guid userId)
		{
			try
			{
				var serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(userId);
				var stillConnected = await serverLogicConnector.UpdateAccountStatusAsync(false);
				logger.Info(LogMessage.Create($"Disconnected account: {userId}"));
			}
			catch (Exception e)
			{
				logger.Error(LogMessage.Create($"Exception while disconnecting account: {e}"));
			}
		}

		private void RunLoop()
		{
			var task = Task.Run(async () =>
			{
				while (!isShutdown)
				{
					try
					{
						await UpdateStatusAsync();
					}
					catch (Exception e)
					{
						logger.Error(LogMessage.Create($"Exception caught during account status update: {e}"));
					}

					await Task.Delay(TIMER_DELAY);
				}
			});
		}

		public bool IsExceedingLicense(Guid userId)
		{
			return disabledUsers.Contains(userId);
		}

		private async Task UpdateStatusAsync()
		{
			if (lastAccountId != Guid.Empty)
			{
				var serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(lastAccountId);
				var response = await serverLogicConnector.UpdateAccountStatusAsync(true);
				if (response.IsSuccess())
				{
					// A repeated reply with the same flag changes nothing, so the event fires only
					// on a transition; an unsuccessful response leaves the set untouched.
					var changed = false;
					var exceeding = response.Item.IsExceedingLicense;
					if (exceeding && !disabledUsers.Contains(lastAccountId))
					{
						disabledUsers.Add(lastAccountId);
						changed = true;
					}
					else if (!exceeding && disabledUsers.Contains(lastAccountId))
					{
						disabledUsers.Remove(lastAccountId);
						changed = true;
					}

					if (changed)
					{
						logger.Warn(LogMessage.Create($"Account status changed: {nameof(AccountStatusEventArgs.IsExceedingLicense)}={exceeding}"));

						var args = new AccountStatusEventArgs
						{
							UserId = lastAccountId,
							IsExceedingLicense = exceeding
						};
						AccountStatusChanged?.Invoke(this, args);
					}
				}
			}
		}
	}

	public class AccountStatusEventArgs : EventArgs
	{
		public Guid UserId;
		public bool IsExceedingLicense;
	}
}
