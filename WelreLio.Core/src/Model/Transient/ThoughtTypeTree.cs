namespace WelreLio.Core.Model.Transient
{
    using System;

    /// <summary>
    /// In memory representation of a Type Tree structure
    /// </summary>
    public class ThoughtTypeTree : ItemTree<Thought>
    {
        private Func<Thought, ImageRequest> thoughtIconImageRequestResolverDelegate;

        /// <summary>
        /// Constructor for a type tree, with default null type
        /// </summary>
        public ThoughtTypeTree(Func<Thought, ImageRequest> thoughtIconImageRequestResolverDelegate)
        {
            this.thoughtIconImageRequestResolverDelegate = thoughtIconImageRequestResolverDelegate;
        }

        /// <summary>
        /// Own values are copied first, and the type's cached values fill only the gaps. The parent
        /// must therefore be processed before its children so its cached values are already set.
        /// </summary>
        protected override void ApplyInheritance(Thought type, Thought thought)
        {
            thought.CachedBackgroundColor = thought.BackgroundColor;
            thought.CachedForegroundColor = thought.ForegroundColor;
            thought.CachedLabel = thought.Label;
            thought.IconImageRequest = thoughtIconImageRequestResolverDelegate.Invoke(thought);
            thought.CachedDynamicWallpaperSourceId = thought.DynamicWallpaperSourceId;

            if (type != null)
            {
                // only if it's not specified directly...
                if (!thought.CachedBackgroundColor.HasValue)
                {
                    thought.CachedBackgroundColor = type.CachedBackgroundColor;
                }
                // only if it's not specified directly...
                if (!thought.CachedForegroundColor.HasValue)
                {
                    thought.CachedForegroundColor = type.CachedForegroundColor;
                }
                // only if it's not specified directly...
                if (thought.CachedLabel == null && !string.IsNullOrEmpty(type.CachedLabel))
                {
                    thought.CachedLabel = type.CachedLabel;
                }
                // inherit the type's icon unless the thought has its own icon attachment
                if (thought.ThoughtIconInfo.ThoughtIconType != ThoughtIconType.IconAttachment)
                {
                    if (!type.IconImageRequest.IsEmpty)
                    {
                        thought.UseInheritedIcon = true;
                        thought.IconImageRequest = type.IconImageRequest;
                    }
                }
                // inherited wallpaper source
                if (!thought.CachedDynamicWallpaperSourceId.HasValue)
                {
                    thought.CachedDynamicWallpaperSourceId = type.CachedDynamicWallpaperSourceId;
                }
            }
        }

    }
}
