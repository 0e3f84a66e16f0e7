namespace WelreLio.Core.Model.Transient
{
    using System;

    /// <summary>
    /// In memory representation of a Tag Tree structure
    /// </summary>
    public class ThoughtTagTree : ItemTree<Thought>
    {
        private Func<Thought, ImageRequest> thoughtIconImageRequestResolverDelegate;

        /// <summary>
        /// Constructor for a tag tree, with default null tag
        /// </summary>
        public ThoughtTagTree(Func<Thought, ImageRequest> thoughtIconImageRequestResolverDelegate)
        {
            this.thoughtIconImageRequestResolverDelegate = thoughtIconImageRequestResolverDelegate;
        }

        /// <summary>
        /// The parent is ignored: tags take no inherited values, so each cached value comes only
        /// from the thought itself.
        /// </summary>
        protected override void ApplyInheritance(Thought parent, Thought thought)
        {
            thought.CachedBackgroundColor = thought.BackgroundColor;
            thought.CachedForegroundColor = thought.ForegroundColor;
            thought.CachedLabel = thought.Label;
            thought.IconImageRequest = thoughtIconImageRequestResolverDelegate.Invoke(thought);
        }
    }
}
