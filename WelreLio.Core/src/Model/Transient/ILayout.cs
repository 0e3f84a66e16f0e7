/*
 * Per-thought layout state keyed by thought id: a display name and an integer layout generation,
 * each with a getter and setter. The display-name setter takes a Thought rather than an id.
 */
using System;

namespace WelreLio.Core.Model.Transient
{
    public interface ILayout
    {
        String DisplayNameForThoughtId(Guid thoughtId);
        void SetDisplayNameForThought(Thought t, string displayName);

        Int32 LayoutGenerationForThoughtId(Guid thoughtId);
        void SetLayoutGenerationForThoughtId(Guid thoughtId, Int32 generation);
        void IfUninitializedSetLayoutGenerationForThoughtId(Guid thoughtId, Int32 generation);
    }
}
