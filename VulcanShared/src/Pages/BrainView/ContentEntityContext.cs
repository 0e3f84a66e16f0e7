/*
 * Holds everything a brain view needs about one shown item, a thought or a link. The constructor
 * fixes the item's data and works out the image flag. The one changing piece is a three-state
 * hero-image flag. It starts as not yet computed. CalculateShowHeroImage fills it once, unless an
 * override replaces it, and ResetShowHeroImage clears it so it can be worked out again. Callers
 * should run the calculation before reading ShowHeroImage or HasHeroQualifyingImage, because both
 * read false while the flag is unset.
 */
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using VulcanShared.Helpers;

namespace VulcanShared.Pages.BrainView;

public sealed class ContentEntityContext
{
	public ContentEntityContext(IAttachmentSource source, string displayName, string label, Guid? focusedLinkId, Guid previousSourceId,
		IReadOnlyList<Attachment> attachments, Attachment? iconAttachment, Guid iconImageRequestId,
		Thought? typeThought, IReadOnlyList<Thought> tagThoughts, bool hasNotes)
	{
		// A null source throws at once, because EntityType, BrainId, EntityId and CleanedUpName
		// all read from it.
		Source = source ?? throw new ArgumentNullException(nameof(source));
		EntityType = MapEntityType(source.SourceType);
		BrainId = source.BrainId;
		DisplayName = displayName;
		Label = label;
		FocusedLinkId = focusedLinkId;
		PreviousSourceId = previousSourceId;
		// A null attachment list is stored as an empty array, so Attachments can be enumerated
		// without a null check.
		Attachments = attachments ?? Array.Empty<Attachment>();
		IconAttachment = iconAttachment;
		IconImageRequestId = iconImageRequestId;
		TypeThought = typeThought;
		TagThoughts = tagThoughts;
		HasNotes = hasNotes;
		// Source as Thought is null for links, so ShowImage is always false for anything that is
		// not a thought.
		ShowImage = Thought?.HasHeroQualifyingIcon() == true;
		_showHeroImage = null;
	}

	public IAttachmentSource Source { get; }
	public EntityType EntityType { get; }
	/// <summary>
	/// EntityId and CleanedUpName are read live from Source on each access, not copied at
	/// construction.
	/// </summary>
	public Guid EntityId => Source.Id;
	public Guid BrainId { get; }
	public string DisplayName { get; }
	public string CleanedUpName => Source.CleanedUpName;
	public string Label { get; }
	public Guid? FocusedLinkId { get; }
	public Guid PreviousSourceId { get; internal set; }
	public IReadOnlyList<Attachment> Attachments { get; }
	public Attachment? IconAttachment { get; }
	public Guid IconImageRequestId { get; }
	public Thought? TypeThought { get; }
	public IReadOnlyList<Thought> TagThoughts { get; }
	public bool HasNotes { get; }
	public bool ShowImage { get; }
	private bool? _showHeroImage;
	/// <summary>
	/// Null means not yet calculated. ShowHeroImage treats null the same as false, and
	/// ShowHeroImageValue exposes all three states to internal callers.
	/// </summary>
	public bool ShowHeroImage => _showHeroImage == true;
	internal bool? ShowHeroImageValue => _showHeroImage;
	/// <summary>
	/// All four conditions must hold. A thought whose flags are both true but whose
	/// IconImageRequestId is Guid.Empty still gives false.
	/// </summary>
	public bool HasHeroQualifyingImage => IsThought && ShowImage && ShowHeroImage && IconImageRequestId != Guid.Empty;

	public bool IsThought => EntityType == EntityType.Thought;
	public bool IsLink => EntityType == EntityType.Link;
	public Thought? Thought => Source as Thought;
	public Link? Link => Source as Link;

	/// <summary>
	/// Resets the cached hero image value, making it eligible for recalculation.
	/// </summary>
	internal void ResetShowHeroImage()
	{
		_showHeroImage = null;
	}

	/// <summary>
	/// Sets the cached hero image value.
	/// </summary>
	internal void SetShowHeroImage(bool value)
	{
		_showHeroImage = value;
	}

	/// <summary>
	/// An override always wins, even over a value that is already cached. Without one, a cached
	/// true or false is kept until ResetShowHeroImage sets it back to null. Only then does the
	/// helper run, and its answer is cached. For a link, Thought is null when it is passed to the
	/// helper.
	/// </summary>
	public async Task CalculateShowHeroImage(
		BrainContext brainContext,
		BrainSettings brainSettings,
		ExtendedBrainInfo brain,
		ICoreBlobStore coreBlobStore,
		bool? heroImageOverride = null)
	{
		// If an override is provided, apply it immediately and skip the async check.
		if (heroImageOverride.HasValue)
		{
			SetShowHeroImage(heroImageOverride.Value);
			return;
		}

		// DO NOT TOUCH IT, BELIEVE ME. If we have a value, whether true or false, we keep that forever.
		// Do not use bool policy, because bool? can be null.
		if (_showHeroImage is not null)
			return;

		bool shouldShowHeroImage = await HeroImageHelper.ShouldShowAsHeroImageAsync(
			Thought,
			brainSettings,
			brain,
			coreBlobStore, brainContext);
		SetShowHeroImage(shouldShowHeroImage);
	}

	/// <summary>
	/// Any source type other than thought, link or brain maps to Unknown instead of throwing.
	/// </summary>
	private static EntityType MapEntityType(Attachment.EntityType sourceType) =>
		sourceType switch
		{
			Attachment.EntityType.Thought => EntityType.Thought,
			Attachment.EntityType.Link => EntityType.Link,
			Attachment.EntityType.Brain => EntityType.Brain,
			_ => EntityType.Unknown
		};
}
