/*
 * Sends requests for one account to a remote server endpoint and turns the HTTP replies into typed
 * Response objects. Every call looks the account up by id in the client logic's account list. The
 * public request path starts a session with the account's authentication token when none exists or
 * the server reports it expired. A new session id is written to that in-memory account and,
 * through a short-lived data connection, to the stored account. The actual send runs after an
 * availability check and either parses JSON or streams download bodies to a temp file. Streaming
 * requests yield response lines through a channel that a background reader fills.
 */
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.AI;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client {
	public class RemoteClient {
		private static readonly ILogger logger = LogManager.GetLogger();
		/// <summary>
		/// Requests whose URL path matches one of these get the long localized time-difference
		/// message; all other paths get the short one.
		/// </summary>
		private static readonly string[] VERBOSE_TIME_ERROR_PATHS = ["/ServerLogic/GetSyncEligibility", "/ServerLogic/GetBrainAccess"];

		/// <summary>
		/// The event is static, so a handler receives raises from every RemoteClient instance, with
		/// the raising instance as sender.
		/// </summary>
		public static event EventHandler<LoginRequiredEventArgs> LoginRequired;

		private readonly HttpClient _httpClient;
		private readonly BackendPlatformInfo _backendPlatformInfo;
		private readonly Endpoint _endpoint;
		/// <summary>
		/// Only the id is kept; the Account itself is read again from _clientLogic.Accounts on each
		/// call, so token and session changes made to that list are seen.
		/// </summary>
		private readonly Guid _accountId;
		private readonly IClientLogic _clientLogic;
		private readonly IClientDataConnectionManager _clientDataConnectionManager;
		private readonly ServerAvailabilityChecker _serverAvailabilityChecker;
		private readonly CoreFilePathResolver _coreFilePathResolver;

		public RemoteClient(
			HttpClient httpClient,
			BackendPlatformInfo backendPlatformInfo,
			Endpoint endpoint,
			IClientLogic clientLogic,
			IClientDataConnectionManager clientDataConnectionManager,
			Account account,
			ServerAvailabilityChecker serverAvailabilityChecker,
			CoreFilePathResolver coreFilePathResolver
			) {
			_httpClient = httpClient;
			_backendPlatformInfo = backendPlatformInfo;
			_endpoint = endpoint;
			_clientLogic = clientLogic;
			_clientDataConnectionManager = clientDataConnectionManager;
			_serverAvailabilityChecker = serverAvailabilityChecker;
			_coreFilePathResolver = coreFilePathResolver;
			_accountId = account?.Id ?? Guid.Empty;
		}

		public Endpoint Endpoint => _endpoint;

		/// <summary>
		/// Internal callers pass the default false for forceCallToServer.
		/// </summary>
		public async Task<bool> IsServerAvailableAsync(bool forceCallToServer = false) {
			return await _serverAvailabilityChecker.IsServerAvailableAsync(_endpoint.Id, forceCallToServer);
		}

		/// <summary>
		/// Process a request with automatic session management.
		/// If the session has expired, a new session will be established and the request will be retried.
		/// </summary>
		/// <typeparam name="T">The response type</typeparam>
		/// <param name="request">The request to process</param>
		/// <param name="progressCallbackAsync">Optional progress callback</param>
		/// <param name="jsonSettings">Optional JSON serializer settings (for deserializing non-Response types like DTOs)</param>
		/// <returns>The response from the server</returns>
		public Task<T> ProcessRequestAsync<T>(RemoteRequest request, Func<bool, double, Task> progressCallbackAsync = null, JsonSerializerSettings jsonSettings = null) where T : Response<T>, new() {
			// Passing true for continueOnCapturedContext makes the awaits resume on the caller's
			// context.
			return ProcessRequestWithSessionRetryAsync<T>(request, true, progressCallbackAsync, jsonSettings);
		}

		/// <summary>
		/// Process a request without automatic session management.
		/// Use this for the NewSessionResponse request itself to avoid infinite recursion.
		/// </summary>
		public Task<T> ProcessRequestWithSessionBypassAsync<T>(RemoteRequest request) where T : Response<T>, new() {
			// This skips the account and token checks, starts no session and never retries; the
			// account's current session id, or Guid.Empty, is sent as is.
			return ProcessRequestInternalAsync<T>(request, true);
		}

		/// <summary>
		/// Executes a request with automatic session retry and re-authentication handling.
		/// If the session has expired, a new session will be established and the request
		/// will be retried. If the auth token is invalid, the user will be prompted to log in.
		/// </summary>
		private async Task<T> ProcessRequestWithSessionRetryAsync<T>(RemoteRequest request, bool continueOnCapturedContext, Func<bool, double, Task> progressCallbackAsync = null, JsonSerializerSettings jsonSettings = null) where T : Response<T>, new() {
			// SingleOrDefault yields null if the account is not in the list, which is returned
			// as an error response. An account built with a null Account uses Guid.Empty as its
			// id.
			Account account = _clientLogic.Accounts.SingleOrDefault(a => a.Id == _accountId);
			if (account == null) {
				// A missing account is reported with the ServerUnavailable status, and no
				// LoginRequired event is raised because there is no account to pass.
				T noAccountResponse = new T {
					Status = ResponseStatus.ServerUnavailable
				};
				noAccountResponse.Errors.Add("No account");
				return noAccountResponse;
			}


			if (account.AuthenticationTokenId == Guid.Empty) {
				// No authentication token - request can't proceed
				T responseObject = new T {
					Status = ResponseStatus.ServerUnavailable
				};
				responseObject.Errors.Add("No authentication token");
				// The event runs synchronously on this thread before the error response is
				// returned.
				LoginRequired?.Invoke(this, new LoginRequiredEventArgs(account));
				return responseObject;
			}

			if (account.SessionId != null) {
				// We have a session, try the request
				T result = await ProcessRequestInternalAsync<T>(request, continueOnCapturedContext, progressCallbackAsync, jsonSettings).ConfigureAwait(continueOnCapturedContext);

				// If the session expired, clear it and get a new session then retry the request
				if (result.Status == ResponseStatus.LoginRequired_NewSessionRequired) {
					// Clearing the id in memory and in storage means that if getting a new session
					// fails, the next call finds no session and starts a new one rather than
					// resending the expired id. The retry happens only once; a second expiry is
					// returned to the caller.
					await SetSessionIdAsync(null);
					return await GetNewSessionThenProcessRequestAsync<T>(request, continueOnCapturedContext, progressCallbackAsync, jsonSettings);
				}
				return result;
			}
			else {
				// No session yet, get one first and then process the request
				return await GetNewSessionThenProcessRequestAsync<T>(request, continueOnCapturedContext, progressCallbackAsync, jsonSettings);
			}
		}

		/// <summary>
		/// Asks StartNewSession for a session using the account's token, calling the internal send
		/// directly so this retry logic is not re-entered. On success it stores the id and sends
		/// the original request once. A LoginRequired_NewSessionRequired reply means the token is
		/// rejected: the token is cleared and LoginRequired is raised. Any other failure is
		/// converted to T.
		/// </summary>
		private async Task<T> GetNewSessionThenProcessRequestAsync<T>(RemoteRequest request, bool continueOnCapturedContext, Func<bool, double, Task> progressCallbackAsync = null, JsonSerializerSettings jsonSettings = null) where T : Response<T>, new() {
			Account account = _clientLogic.Accounts.SingleOrDefault(a => a.Id == _accountId);
			RemoteRequest newSessionRequest =
				CreateRequest("ServerLogic/StartNewSession")
				.WithParameter("authenticationTokenId", account.AuthenticationTokenId);

			// The progress callback and JSON settings belong to the caller's request, so they are
			// not used for the session call.
			var newSessionResponse = await ProcessRequestInternalAsync<NewSessionResponse>(newSessionRequest, continueOnCapturedContext).ConfigureAwait(continueOnCapturedContext);

			if (newSessionResponse.IsSuccess()) {
				await SetSessionIdAsync(newSessionResponse.SessionId);
				// ProcessRequestInternalAsync overwrites request.SessionId from the account, which
				// SetSessionIdAsync has just set to this same value.
				request.SessionId = newSessionResponse.SessionId;

				return await ProcessRequestInternalAsync<T>(request, continueOnCapturedContext, progressCallbackAsync, jsonSettings).ConfigureAwait(continueOnCapturedContext);
			}
			else if (newSessionResponse.Status == ResponseStatus.LoginRequired_NewSessionRequired) {
				// Invalid auth token - clear it and fire login required event
				account.AuthenticationTokenId = Guid.Empty;
				account.IsAuthenticated = false;

				// The stored account is cleared too, so the empty token persists and the next
				// request stops at the empty-token check. If storage has no such account, only the
				// in-memory copy changes. The connection is disposed in finally even when saving
				// throws.
				ClientDataConnection conn = _clientDataConnectionManager.GetConnection();
				try {
					Account dataConnAccount = await conn.GetAsync<Account>(account.Id);
					if (dataConnAccount != null) {
						dataConnAccount.AuthenticationTokenId = Guid.Empty;
						dataConnAccount.IsAuthenticated = false;
						conn.Update(dataConnAccount);
						await conn.SaveChangesAsync();
					}
				}
				finally {
					await conn.DisposeAsync();
				}

				LoginRequired?.Invoke(this, new LoginRequiredEventArgs(account));
				// The returned T carries only this status and no error messages.
				return new T { Status = ResponseStatus.LoginRequired_NewSessionRequired };
			}
			else {
				// Failed to get a new session
				return newSessionResponse.ConvertTo<T>();
			}
		}

		/// <summary>
		/// Writes a session id, or null to clear it, to the in-memory account and to its stored
		/// copy, using a fresh connection that is disposed in finally whether or not the save
		/// succeeds.
		/// </summary>
		private async Task SetSessionIdAsync(Guid? sessionId) {
			Account account = _clientLogic.Accounts.SingleOrDefault(a => a.Id == _accountId);
			account.SessionId = sessionId;

			// Get account from connection and add it to the context to update it
			ClientDataConnection conn = _clientDataConnectionManager.GetConnection();
			try {
				Account dataConnAccount = await conn.GetAsync<Account>(account.Id);
				dataConnAccount.SessionId = sessionId;
				conn.Update(dataConnAccount);
				await conn.SaveChangesAsync();
			}
			finally {
				await conn.DisposeAsync();
			}
		}

		private async Task<T> ProcessRequestInternalAsync<T>(RemoteRequest request, bool continueOnCapturedContext, Func<bool, double, Task> progressCallbackAsync = null, JsonSerializerSettings jsonSettings = null) where T : Response<T>, new() {
			// The availability check runs before every send, session starts included; when it
			// fails, the error is returned without any network call.
			if (!await IsServerAvailableAsync().ConfigureAwait(continueOnCapturedContext)) {
				T returnObject = Response<T>.CreateError(new[] { "Server is not available" });
				returnObject.Status = ResponseStatus.ServerUnavailable;
				returnObject.Failed = true;
				return returnObject;
			}

			Account account = _clientLogic.Accounts.SingleOrDefault(a => a.Id == _accountId);

			// The session id is always taken from the account at send time and overwrites whatever
			// the caller set; Guid.Empty is sent when the account has no session or is not found.
			request.SessionId = account?.SessionId ?? Guid.Empty;
			HttpResponseMessage httpResponse = null;
			try {
				// Get requests send request.Url directly, without GetHttpRequestMessageAsync, so
				// they carry no body or platform info.
				if (request.RequestType == RemoteRequestType.Get) {
					httpResponse = await _httpClient.GetAsync(request.Url).ConfigureAwait(continueOnCapturedContext);
				}
				else {
					HttpRequestMessage httpRequest = await request.GetHttpRequestMessageAsync(_backendPlatformInfo, continueOnCapturedContext).ConfigureAwait(continueOnCapturedContext);

					// With a progress callback, SendAsync completes once the headers arrive so the
					// body can be copied with progress reports; otherwise the whole body is
					// buffered first.
					httpResponse = await _httpClient.SendAsync(httpRequest, progressCallbackAsync == null ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(continueOnCapturedContext);
				}
			} catch (Exception ex) {
				// The exception is logged and swallowed; httpResponse stays null and is turned
				// into an error response below.
				LogRequestException(request, ex);
			}
			if (httpResponse == null) {
				// Only the host goes into the localized message; Failed is set while Status keeps
				// its default.
				Uri uri = new Uri(request.Url);
				// Couldn't connect to server, all we can do is fail
				var result = new T();
				result.Errors.Add(Localization.GetText("Message.CouldNotConnect", uri.Host));
				result.Failed = true;
				return result;
			}
			T responseObject;
			if (httpResponse.IsSuccessStatusCode) {

				// BlobReadResponse results get raw handling even when the request type is not
				// Download.
				if (request.RequestType == RemoteRequestType.Download || typeof(T) == typeof(BlobReadResponse)) {
					// Special case for download requests - handle raw data
					// Check if response is JSON (error case) or data payload (success case)
					var contentType = httpResponse.Content.Headers.ContentType?.MediaType;

					// A JSON content type on a success status carries the server's error details.
					// MediaType excludes parameters such as charset, so "application/json;
					// charset=utf-8" still matches.
					if (contentType == "application/json") {
						// Error response - parse as JSON to get error details
						var jsonContent = await httpResponse.Content.ReadAsStringAsync();
						responseObject = jsonSettings != null
							? JsonConvert.DeserializeObject<T>(jsonContent, jsonSettings)
							: JsonConvert.DeserializeObject<T>(jsonContent);
					} else {
						// Success response - create T and populate with downloaded data
						responseObject = new T();

						// Stream file download directly to temp file to avoid holding entire file in memory
						var contentLength = httpResponse.Content.Headers.ContentLength;
						string tempFilePath = _coreFilePathResolver.GetTempFilePath();
						try {
							using (var tempFileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write)) {
								// A missing Content-Length becomes -1, which the copy treats as an
								// unknown size.
								await CopyHttpContentWithProgressAsync(httpResponse.Content, tempFileStream, contentLength ?? -1, progressCallbackAsync);
							}
							// Keep file open with DeleteOnClose so OS auto-cleans it even on crash
							var fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.DeleteOnClose);
							// The write stream is closed before the file is reopened read-only.
							// The response object then holds the read stream, and the file is
							// deleted when that stream is disposed.
							responseObject.AddData(fileStream);
						}
						catch {
							// Cleanup temp file in case of failure
							if (File.Exists(tempFilePath)) {
								// A failed delete is ignored so the original exception is the one
								// rethrown.
								try { File.Delete(tempFilePath); } catch { }
							}
							// Copy failures propagate out of this method instead of becoming an
							// error response.
							throw;
						}
					}
				} else {
					// Normal response - deserialize as JSON/XML
					var content = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext);
					responseObject = jsonSettings != null
						? JsonConvert.DeserializeObject<T>(content, jsonSettings)
						: JsonConvert.DeserializeObject<T>(content);
				}
			} else {
				// For any non-success status, a fresh T is marked Failed and given a single error
				// message built below.
				responseObject = new T();

				// Every authentication response with a non-success status gets InvalidRequest as
				// its failure reason, whatever the status code.
				if (responseObject is AuthenticationResponse authenticationResponse) {
					authenticationResponse.FailureReason = LoginFailureReason.InvalidRequest;
				}
				// Only 404 maps to a specific status; other codes keep the default status.
				if (httpResponse.StatusCode == HttpStatusCode.NotFound) {
					responseObject.Status = ResponseStatus.NotFound;
				}

				// For example, a 503 gives "HTTP Status 503 (ServiceUnavailable)", followed by the
				// body text or the error-page note.
				string errorMessage = $"HTTP Status {(int)httpResponse.StatusCode} ({httpResponse.StatusCode})";
				var responseContentString = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext);
				if (!string.IsNullOrWhiteSpace(responseContentString)) {
					// Detect HTML response body, this usually indicates an load balancer error page reported
					// If so, do not show the HTML to the user, instead use a generic, kind message.
					bool isHtmlResponse = responseContentString.TrimStart().StartsWith("<")
						|| (httpResponse.Content.Headers.ContentType?.MediaType == "text/html");

					// A body such as "  <html>…" counts as HTML once leading whitespace is
					// trimmed, as does any text/html content. A non-HTML body is appended
					// verbatim.
					if (isHtmlResponse) {
						errorMessage += ": The server returned an error page. It may be temporarily unavailable.";
					} else {
						errorMessage += $": {responseContentString}";
					}
				}

				responseObject.Errors.Add(errorMessage);
				responseObject.Failed = true;
			}


			// These status checks apply to both the success and the failure paths. The account
			// found above is dereferenced for its user id.
			Uri url = new Uri(request.Url);
			if (responseObject.Status == ResponseStatus.LoginRequired_NewSessionRequired) {
				logger.Info(LogMessage.Create("New session required (" + account.UserId.ToShortGuid() + ")"));
			}
			else if (responseObject.Status == ResponseStatus.LoginRequired_NewSessionRequired) {
				// Auth response is expected as you fetch the access token this way
				if (url.AbsolutePath != "/ServerLogic/Auth") {
					logger.Info(LogMessage.Create("Invalid authentication token (" + account.UserId.ToShortGuid() + ")"));
				}
			}
			else if (responseObject.Status == ResponseStatus.TimeTooDifferent) {
				logger.Info(LogMessage.Create("Time too different"));
				// Errors are replaced rather than appended, so any server-sent messages are
				// dropped in favour of the localized text.
				if (VERBOSE_TIME_ERROR_PATHS.Contains(url.AbsolutePath)) {
					responseObject.Errors = [Localization.GetText("Sync.Error.TimeDifference")];
				}
				else {
					responseObject.Errors = [Localization.GetText("Sync.Error.TimeDifferenceShort")];
				}
			}
			else if (responseObject.HasErrors()) {
				// Each error is logged on its own tab-indented line in one entry.
				logger.Error(LogMessage.Create("Errors returned from HTTP RunRequest:\n\t" + string.Join("\n\t", responseObject.Errors)));
			}


			return responseObject;
		}

		/// <summary>
		/// Requests made through this overload are Post requests.
		/// </summary>
		public RemoteRequest CreateRequest(string resource) {
			return new RemoteRequest(_endpoint.Value, resource, RemoteRequestType.Post);
		}

		public RemoteRequest CreateRequest(string resource, RemoteRequestType requestType) {
			return new RemoteRequest(_endpoint.Value, resource, requestType);
		}

		/// <summary>
		/// Unlike ProcessRequestAsync, failures here surface as exceptions. As an async iterator,
		/// none of these checks run until enumeration starts. A session is started only when none
		/// exists, and an expired session is not retried.
		/// </summary>
		public async IAsyncEnumerable<string> ProcessStreamingLinesAsync(
			RemoteRequest request,
			[EnumeratorCancellation] CancellationToken cancellationToken = default) {

			if (!await IsServerAvailableAsync()) {
				throw new InvalidOperationException("Server is not available");
			}

			Account account = _clientLogic.Accounts.SingleOrDefault(a => a.Id == _accountId);
			if (account.AuthenticationTokenId == Guid.Empty) {
				LoginRequired?.Invoke(this, new LoginRequiredEventArgs(account));
				throw new InvalidOperationException("Not authenticated");
			}

			if (account.SessionId == null) {
				RemoteRequest sessionRequest = CreateRequest("ServerLogic/StartNewSession")
					.WithParameter("authenticationTokenId", account.AuthenticationTokenId);
				NewSessionResponse sessionResponse = await ProcessRequestInternalAsync<NewSessionResponse>(sessionRequest, true);
				if (sessionResponse.IsSuccess()) {
					await SetSessionIdAsync(sessionResponse.SessionId);
				} else {
					throw new InvalidOperationException("Failed to establish session for streaming request");
				}
			}

			// Reads the id that SetSessionIdAsync wrote to the account above, or the existing
			// session id.
			request.SessionId = account.SessionId ?? Guid.Empty;

			HttpResponseMessage httpResponse;
			try {
				HttpRequestMessage httpRequest = await request.GetHttpRequestMessageAsync(_backendPlatformInfo, true);
				// ResponseHeadersRead lets lines be read as they arrive; the cancellation token
				// applies to the send itself.
				httpResponse = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
			} catch (Exception ex) {
				LogRequestException(request, ex);
				// Unlike the non-streaming path, the exception is rethrown after logging.
				throw;
			}

			if (!httpResponse.IsSuccessStatusCode) {
				// The error body is read fully before the response is disposed. The success path
				// keeps the response open for the reader task.
				string errorContent = await httpResponse.Content.ReadAsStringAsync();
				int statusCode = (int)httpResponse.StatusCode;
				httpResponse.Dispose();

				// Each quota field in the 429 body is optional and keeps its default when absent.
				// If parsing fails, a warning is logged and the quota exception is still thrown
				// with whatever was read.
				if (statusCode == 429) {
					string reason = "AI usage limit reached.";
					List<AiQuotaWindow> windows = null;
					bool isGloballyDisabled = false;
					bool isUserBlocked = false;
					DateTime? blockExpiry = null;
					try {
						using var quotaDoc = JsonDocument.Parse(errorContent);
						if (quotaDoc.RootElement.TryGetProperty("error", out var r)) reason = r.GetString();
						if (quotaDoc.RootElement.TryGetProperty("quotaWindows", out var w) && w.ValueKind == JsonValueKind.Array)
							windows = System.Text.Json.JsonSerializer.Deserialize<List<AiQuotaWindow>>(w.GetRawText());
						if (quotaDoc.RootElement.TryGetProperty("isGloballyDisabled", out var g)) isGloballyDisabled = g.GetBoolean();
						if (quotaDoc.RootElement.TryGetProperty("isUserBlocked", out var u)) isUserBlocked = u.GetBoolean();
						if (quotaDoc.RootElement.TryGetProperty("blockExpiry", out var be) && be.ValueKind == JsonValueKind.String)
							blockExpiry = be.GetDateTime();
					} catch {
						RemoteClient.logger.Warn(LogMessage.Create("Failed to parse AI quota 429 response body"));
					}
					RemoteClient.logger.Warn(LogMessage.Create($"AI quota exceeded (HTTP 429) — reason: {reason}, globalDisabled: {isGloballyDisabled}, userBlocked: {isUserBlocked}"));
					throw new AiQuotaExceededException(reason, windows, isGloballyDisabled, isUserBlocked, blockExpiry);
				}

				// The status code is carried on the exception so callers can branch on it.
				throw new HttpRequestException($"Streaming request failed ({statusCode}): {errorContent}", null, (HttpStatusCode)statusCode);
			}

			// Because the channel is unbounded, the reader never waits for the consumer, so lines
			// pile up in memory if enumeration is slow. ReadTask is the only writer.
			var channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions {
				SingleWriter = true
			});

			// Owns httpResponse and disposes it when reading ends. Empty lines are skipped.
			// Cancellation falls through to a normal completion, while any other exception
			// completes the channel with that error, so it is rethrown in the consumer's await
			// foreach.
			async Task ReadTask() {
				try {
					using (httpResponse) {
						using var stream = await httpResponse.Content.ReadAsStreamAsync();
						using var reader = new StreamReader(stream);
						while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested) {
							string line = await reader.ReadLineAsync();
							if (!string.IsNullOrEmpty(line)) {
								await channel.Writer.WriteAsync(line, cancellationToken);
							}
						}
					}
				} catch (OperationCanceledException) {
				} catch (Exception ex) {
					channel.Writer.TryComplete(ex);
					return;
				}
				channel.Writer.TryComplete();
			}

			// The task is not awaited; its errors reach the caller only through the channel.
			_ = Task.Run(ReadTask);

			await foreach (string line in channel.Reader.ReadAllAsync(cancellationToken)) {
				yield return line;
			}
		}

		/// <summary>
		/// Builds a single warning for a failed send. The type label gets a suffix from the base
		/// exception. For common connectivity failures (DNS, connect, receive, aborted, reset or
		/// unreachable connections, a closed transport) only the messages are logged, not the full
		/// exception with its stack trace. For example, an HttpRequestException wrapping a reset
		/// socket logs "HttpRequestException (SocketException: ConnectionReset)" and its message.
		/// </summary>
		private void LogRequestException(RemoteRequest request, Exception exception) {
			Exception baseEx = exception.GetBaseException();
			bool fullExceptionIsUseful = true;

			string exceptionType = exception.GetType().Name;
			if (baseEx is WebException webEx) {
				exceptionType += $" (WebException: {webEx.Status})";
				if (webEx.Status == WebExceptionStatus.NameResolutionFailure
					|| webEx.Status == WebExceptionStatus.ConnectFailure
					|| webEx.Status == WebExceptionStatus.ReceiveFailure) {
					fullExceptionIsUseful = false;
				}
			}
			if (baseEx is IOException) {
				exceptionType += " (IOException)";
				// Only this exact message text marks an IOException as a plain connection drop.
				if (baseEx.Message == "Unable to read data from the transport connection: The connection was closed.") {
					fullExceptionIsUseful = false;
				}
			}
			if (baseEx is System.Net.Sockets.SocketException socketEx) {
				exceptionType += $" (SocketException: {socketEx.SocketErrorCode})";
				if (socketEx.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionAborted
					|| socketEx.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset
					|| socketEx.SocketErrorCode == System.Net.Sockets.SocketError.NetworkUnreachable) {
					fullExceptionIsUseful = false;
				}
			}

			// Keep message short, some exceptions can be lengthy
			string logMessage = $"Remote request exception. Type: {exceptionType}, Url: {request.Url}, ";
			if (fullExceptionIsUseful) {
				logMessage += $"Exception: {exception}";
			}
			else {
				string message = exception.Message;
				// The base message is added in parentheses only when it differs from the outer
				// one.
				if (exception.Message != baseEx.Message) {
					message += " (" + baseEx.Message + ")";
				}
				logMessage += $"Message: {message}";
			}

			logger.Warn(LogMessage.Create(logMessage));
		}

		/// <summary>
		/// Copies HTTP response content to a destination stream while tracking progress.
		/// </summary>
		private async Task CopyHttpContentWithProgressAsync(HttpContent content, Stream destination, long totalBytes, Func<bool, double, Task> progressCallbackAsync = null) {
			const int bufferSize = 65536; // 64KB chunks
			byte[] buffer = new byte[bufferSize];
			long totalBytesRead = 0;

			// Report initial 0% progress
			if (progressCallbackAsync != null) {
				await progressCallbackAsync(true, 0);
			}

			using (var httpStream = await content.ReadAsStreamAsync()) {
				int bytesRead;
				// ReadAsync can return fewer bytes than the buffer holds; the loop runs until it
				// returns 0 at the end of the stream.
				while ((bytesRead = await httpStream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
					await destination.WriteAsync(buffer, 0, bytesRead);
					totalBytesRead += bytesRead;

					// Report progress if callback is provided and we know total size
					if (totalBytes > 0) {
						if (progressCallbackAsync != null) {
							double percentComplete = totalBytes > 0 ? ((double)totalBytesRead / totalBytes) * 100 : 0;
							await progressCallbackAsync(true, percentComplete);
						}
					} else {
						// If total size unknown, max out at 95% until complete (0.95 TB downloaded)
						if (progressCallbackAsync != null) {
							double percentComplete = Math.Min(95, ((double)totalBytesRead / (1000d * 1000 * 1000 * 1000)) * 100);
							await progressCallbackAsync(true, percentComplete);
						}
					}

				}
			}

			// Report 100% completion
			if (progressCallbackAsync != null) {
				// The false flag marks the last report, sent once the whole body is written.
				await progressCallbackAsync(false, 100);
			}
		}

	}
}
