using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Data;

/// <summary>
/// GetConnection skips the schema check, so EnsureSchemaCreatedAsync should finish at startup
/// before connections are handed out, or tables may be missing.
/// </summary>
public interface IClientDataConnectionManager {
	/// <summary>
	/// Provides a connection and ensures tables are created (but doesn't save raw data to the DB yet).
	/// For best performance, please re-use connections when you can!
	/// </summary>
	ClientDataConnection GetConnection();

	// Separate from the <c>GetConnection()</c> method because that method is used quite a bit and we don't need
	// this check every time. Also this shouldn't be a problem because we run this check when the app starts up
	// and we can also muck around with executing migrations there.
	Task EnsureSchemaCreatedAsync();
}
