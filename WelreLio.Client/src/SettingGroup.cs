/*
 * Base for groups of persisted settings. A subclass's InitializeAsync fills an in-memory cache,
 * keyed by lower-cased name, from stored JSON text by way of InitNonNullableValueAsync and
 * InitNullableValueAsync; GetValue and UpdateValue then read and write that cache. The first
 * GetValue or UpdateValue call triggers initialization and blocks until it finishes. UpdateValue
 * changes the cache at once and persists the value in a background task chained after earlier
 * writes, and FlushAsync waits for the writes queued so far. Names reach storage with their case
 * kept, while the cache ignores case.
 */
using WelreLio.Core;
using WelreLio.Client.Data;
using WelreLio.Sys.Logging;
using Newtonsoft.Json;
using WelreLio.Sys;

namespace WelreLio.Client
{
	public abstract class SettingGroup
	{
		private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.SettingGroup");

		protected readonly IClientDataConnectionManager clientDataConnectionManager;

		public SettingGroup(IClientDataConnectionManager clientDataConnectionManager)
		{
			this.clientDataConnectionManager = clientDataConnectionManager;
		}

		private object checkInitializedLock = new object();
		private bool isInitialized;

		protected abstract Task InitializeAsync();

		/// <summary>
		/// This is static, so overrides apply to every group. They are read only inside the Init
		/// helper, so they must be set before that helper runs for the name.
		/// </summary>
		private static Dictionary<string, string> defaultValueOverrides = new();

		private readonly Dictionary<string, object> data = new();

		private System.Collections.Generic.List<Task> _pendingWrites = new();
		private object _pendingWritesLock = new();

		public async Task FlushAsync()
		{
			Task[] pendingTasks;
			lock (_pendingWritesLock)
			{
				pendingTasks = _pendingWrites.ToArray();
				_pendingWrites.Clear();
			}
			if (pendingTasks.Length > 0)
			{
				logger.Debug(LogMessage.Create($"FlushAsync waiting for {pendingTasks.Length} pending writes..."));
				await Task.WhenAll(pendingTasks);
				logger.Debug(LogMessage.Create($"FlushAsync completed"));
			}
			else
			{
				logger.Debug(LogMessage.Create($"FlushAsync: no pending writes"));
			}
		}

		/// <summary>
		/// Reads storage directly rather than the cache. A missing or empty value gives (false,
		/// default). Text that fails to deserialize is logged and also gives false.
		/// </summary>
		protected async Task<(bool isValueSet, T? value)> IsValueSetAsync<T>(string name)
		{
			bool wasValueSet = false;
			string stringValue;
			await using (var conn = clientDataConnectionManager.GetConnection())
			{
				stringValue = await conn.GetMetaSettingAsync(name) ?? "";
				if (stringValue != "")
				{
					wasValueSet = true;
				}
			}

			if (!wasValueSet)
			{
				return (false, default(T?));
			}

			T? tValue;
			try
			{
				tValue = JsonConvert.DeserializeObject<T>(stringValue);
			}
			catch (Exception ex)
			{
				logger.Error(LogMessage.Create($"Failed to deserialize value for {name}. Raw value:\n" +
					 "----------------\n" +
					 $"{stringValue}\n" +
					 "----------------\n" +
					 $"Exception: {ex}"));
				return (false, default(T?));
			}
			return (true, tValue);
		}

		protected T GetValue<T>(string name)
		{
			this.CheckInitialized();

			// Throws KeyNotFoundException for a name that no Init helper loaded, and
			// InvalidCastException if T does not match the cached value's type.
			var obj = data[name.ToLowerInvariant()];

			return (T)obj;
		}

		protected void UpdateValue(string name, object value, bool fireAndForget = true)
		{
			this.CheckInitialized();

			// Writes run one after another, in the order they were made: two first writes of one
			// name at once would both insert its row.
			Task[] earlierWrites;
			lock (_pendingWritesLock)
			{
				earlierWrites = _pendingWrites.ToArray();
			}
			var task = Task.Run(async () =>
			{
				// An earlier write's failure is its own (logged where it was made).
				await Task.WhenAny(Task.WhenAll(earlierWrites));
				await using (var conn = clientDataConnectionManager.GetConnection())
				{
					try
					{
						await conn.SetMetaSettingAsync(name, JsonConvert.SerializeObject(value));
					}
					catch(Exception ex)
					{
						logger.Error(LogMessage.Create($"Failed to serialize value for {name}. Value: {value}", ex));
						throw;
					}
					await conn.SaveChangesAsync();
				}
			});
			// The cache changes before the write finishes, so GetValue sees the new value at once.
			data[name.ToLowerInvariant()] = value;

			if (fireAndForget)
			{
				lock (_pendingWritesLock)
				{
					// Finished tasks are pruned, so the list holds only writes still in flight
					// plus the new one.
					_pendingWrites.RemoveAll(t => t.IsCompleted);
					_pendingWrites.Add(task);
				}
				task.EnableExceptionLogging("SettingGroup.UpdateValue");
				return;
			}
			else
			{
				// A blocking write is not added to the pending list; any failure is rethrown to
				// the caller here.
				task.GetAwaiter().GetResult();
				return;
			}
		}

		private void CheckInitialized()
		{
			lock (checkInitializedLock)
			{
				if (!isInitialized)
				{
					// The flag is set before the call, so a failing InitializeAsync is not
					// retried. Its exception reaches the caller that triggered it.
					isInitialized = true;
					InitializeAsync().GetAwaiter().GetResult();
				}
			}
		}

		protected async Task DeleteSettingAsync(string name)
		{
			await using (var conn = clientDataConnectionManager.GetConnection())
			{
				await conn.SetMetaSettingAsync(name, null);
				await conn.SaveChangesAsync();
			}
			data[name.ToLowerInvariant()] = null;
		}

		public static void SetDefaultValueOverride(string name, string value)
		{
			// Override values are JSON text, e.g. 42 for an int or true for a bool. They are used
			// only by InitNonNullableValueAsync.
			defaultValueOverrides[name.ToLowerInvariant()] = value;
		}

		protected async Task InitNonNullableValueAsync<T>(ClientDataConnection conn, string name, T defaultValue) where T: struct
		{
			var stringValue = await conn.GetMetaSettingAsync(name) ?? "";
			if (defaultValueOverrides.ContainsKey(name.ToLowerInvariant()))
			{
				var stringDefaultValue = defaultValueOverrides[name.ToLowerInvariant()];
				try
				{
					var defaultValueTemp = JsonConvert.DeserializeObject<T?>(stringDefaultValue);
					if (defaultValueTemp.HasValue)
						defaultValue = defaultValueTemp.Value;
				}
				catch (Exception ex)
				{
					logger.Error(LogMessage.Create($"Failed to deserialize default override value for {name}. Raw value:\n" +
						"----------------\n" +
						$"{stringDefaultValue}\n" +
						"----------------\n" +
						$"Exception: {ex}"));
				}
			}

			try
			{
				var value = JsonConvert.DeserializeObject<T?>(stringValue);
				// A missing setting is read as an empty string, which Json.NET turns into null, so
				// the default applies. Example: with override 42 and nothing stored the result is
				// 42; with 7 stored it is 7.
				data[name.ToLowerInvariant()] = value.GetValueOrDefault(defaultValue);
			}
			catch (Exception ex)
			{
				logger.Error(LogMessage.Create($"Failed to deserialize value for {name}. Raw value:\n" +
					"----------------\n" +
					$"{stringValue}\n" +
					"----------------\n" +
					$"Exception: {ex}"));
				data[name.ToLowerInvariant()] = defaultValue;
			}
		}

		protected async Task InitNullableValueAsync<T>(ClientDataConnection conn, string name, T? defaultValue) where T: class
		{
			var stringValue = await conn.GetMetaSettingAsync(name) ?? "";
			try
			{
				var value = JsonConvert.DeserializeObject<T?>(stringValue);
				// Overrides are not consulted here. A stored JSON null also falls back to
				// defaultValue.
				data[name.ToLowerInvariant()] = value ?? defaultValue;
			}
			catch (Exception ex)
			{
				logger.Error(LogMessage.Create($"Failed to deserialize value for {name}. Raw value:\n" +
					 "----------------\n" +
					 $"{stringValue}\n" +
					 "----------------\n" +
					 $"Exception: {ex}"));
				data[name.ToLowerInvariant()] = defaultValue;
			}
		}
	}
}
