using System;

namespace WelreLio.Core
{
	/// <summary>
	/// Provides per-user entitlement information
	/// </summary>
	public interface IAllowProProvider
	{
		/// <summary>
		/// Each check is per user id; implementations decide what an unknown user returns.
		/// </summary>
		bool GetAllowPro(Guid userId);
		bool GetAllowTeamBrain(Guid userId);
		bool GetAllowAdmin(Guid userId);
		DateTime GetServicesExpiry(Guid userId);
	}
}
