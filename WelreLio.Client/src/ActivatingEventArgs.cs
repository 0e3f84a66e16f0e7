using System;
using WelreLio.Core.Model;

namespace WelreLio.Client
{
	/// <summary>
	/// Arguments for ActivatingEvent in BrainTabs
	/// </summary>
	public class ActivatingEventArgs : EventArgs
	{
		/// <summary>
		/// ID of the entity about to be activated
		/// </summary>
		public readonly Guid Id;

		/// <summary>
		/// Type of entity about to be activated
		/// If Thought: ID is a ThoughtId
		/// If brain links: ID is root brain link id
		/// </summary>
		public readonly EntityType EntityType;

		/// <summary>
		/// Constructs an ActivatingEventArgs
		/// </summary>
		/// <param name="id">ID of entity about to be activated</param>
		public ActivatingEventArgs(Guid id, EntityType entityType)
		{
			this.Id = id;
			this.EntityType = entityType;
		}
	}
}
