/*
 * Describes a pending change to one thought. Private construction forces callers through the
 * factories: eviction, eviction with delete, icon update and reload. Only reload records the
 * thought's kind; the others use Undefined. ForUndoOnly and ForRedoOnly hide the base methods with
 * new so that chained calls keep the ThoughtUpdateRequest type. A call through an
 * EntityUpdateRequest reference reaches the base version instead.
 */
using System;
using WelreLio.Core.Model;

namespace WelreLio.Core.Request
{
	public sealed class ThoughtUpdateRequest : EntityUpdateRequest
	{
		public ThoughtKind ThoughtKind { get; }
		public ThoughtUpdateRequestType UpdateRequestType { get; }

		public static ThoughtUpdateRequest ForEviction(Guid thoughtId)
			=> new ThoughtUpdateRequest(thoughtId, ThoughtUpdateRequestType.Eviction, ThoughtKind.Undefined);

		public static ThoughtUpdateRequest ForEvictionWithDelete(Guid thoughtId)
			=> new ThoughtUpdateRequest(thoughtId, ThoughtUpdateRequestType.EvictionWithDelete, ThoughtKind.Undefined);

        public static ThoughtUpdateRequest ForIconUpdate(Guid thoughtId)
            => new ThoughtUpdateRequest(thoughtId, ThoughtUpdateRequestType.IconUpdate, ThoughtKind.Undefined);

        /// <summary>
        /// Reads the id and kind from the given thought.
        /// </summary>
        public static ThoughtUpdateRequest ForReload(Thought thought)
			=> new ThoughtUpdateRequest(thought.Id, ThoughtUpdateRequestType.Reload, thought.Kind);

		private ThoughtUpdateRequest(Guid thoughtId, ThoughtUpdateRequestType thoughtUpdateRequestType, ThoughtKind thoughtKind) : base(thoughtId)
		{
			UpdateRequestType = thoughtUpdateRequestType;
			ThoughtKind = thoughtKind;
		}

		/// <summary>
		/// Marks this request as applying to undo <em>only</em> (never redo).
		/// </summary>
		public new ThoughtUpdateRequest ForUndoOnly()
		{
			// Marks the request through the base class and returns the same instance, so the call
			// can be chained after a factory.
			base.ForUndoOnly();
			return this;
		}

		/// <summary>
		/// Marks this request as applying to redo <em>only</em> (never undo).
		/// </summary>
		public new ThoughtUpdateRequest ForRedoOnly()
		{
			base.ForRedoOnly();
			return this;
		}

	}
}
