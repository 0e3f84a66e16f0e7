using System;

namespace WelreLio.Core
{
	/// <summary>
	/// Minimal dependency-injection surface that Core services use for mid-flow service lookups.
	/// Each platform provides its own implementation.
	/// </summary>
	public interface IDependencyResolver
	{
		/// <summary>
		/// Resolve a service by its concrete type parameter. Use this form for new registrations
		/// and call sites that already know the type statically.
		/// </summary>
		T Resolve<T>() where T : class;

		/// <summary>
		/// Resolve a service by runtime type, for places that only know the type through reflection.
		/// </summary>
		object Resolve(Type type);
	}
}
