namespace WelreLio.Core.Model
{
	public enum ResponseStatus
	{
		/// <summary>
		/// Starts at one, so zero is never a named status and a default field is not Success.
		/// </summary>
		Success = 1,

		Error,
		
		LoginRequired_NewSessionRequired,
		
		InvalidCredentials_InvalidAuthenticationToken,
		
		TimeTooDifferent,
		
		NotFound,
        /// <summary>The server could not be reached or did not answer.</summary>
        ServerUnavailable
	}
}
