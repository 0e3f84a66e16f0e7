using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls;

/// <summary>
/// A surface with an optional hero image (on top, on the left, or Auto: left once the card is at
/// least NarrowWidthCutoff pixels wide), a title and subtitle (on the hero with ShowTitleOnHero),
/// and either ChildContent or, with TwoSectionLayout, two sections that sit side by side from
/// NarrowWidthCutoff on and stack below it.
/// </summary>
public class Card : ComponentBase
{
    [Parameter] public string Title { get; set; }
    [Parameter] public string Subtitle { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public string HeroImageUrl { get; set; }
    [Parameter] public bool ShowTitleOnHero { get; set; }
    [Parameter] public HeroPosition HeroPosition { get; set; } = HeroPosition.Top;
    [Parameter] public int HeroWidthPercent { get; set; } = 40;
    [Parameter] public bool TwoSectionLayout { get; set; }
    [Parameter] public RenderFragment SectionOneContent { get; set; }
    [Parameter] public RenderFragment SectionTwoContent { get; set; }
    [Parameter] public int FirstColumnPercent { get; set; } = 50;
    [Parameter] public int NarrowWidthCutoff { get; set; } = 500;
    [Parameter] public bool ShowColoredBackground { get; set; }
    [Parameter] public string BackgroundColor { get; set; }
    [Parameter] public string ForegroundColor { get; set; }
    [Parameter] public bool ShowShadow { get; set; }
    [Parameter] public bool ShowBorder { get; set; } = true;
    [Parameter] public EventCallback OnClick { get; set; }
    [Parameter] public string SubtitleColor { get; set; }
    /// <summary>
    /// Widest the first section grows in the wide layout, in pixels; 0 for no limit.
    /// </summary>
    [Parameter] public int FirstColumnMaxWidth { get; set; }
    /// <summary>
    /// Opacity of the colored background (ShowColoredBackground), 0 to 1.
    /// </summary>
    [Parameter] public double BackgroundOpacity { get; set; } = 1;
    [Parameter] public string AdditionalCssClass { get; set; }

    [Inject] private VenusJS VenusJS { get; set; }

    private readonly string _id = "card-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Title color on the hero, picked from the image's brightness once it is known.
    /// </summary>
    private string _heroTextColor;
    private string _measuredHeroImageUrl;

    private bool HasHero => !string.IsNullOrEmpty(HeroImageUrl);

    private string ContainerClasses =>
        "flex flex-col overflow-hidden rounded-lg text-vapp-text-primary"
        + (ShowColoredBackground ? "" : " bg-vapp-surface-2")
        + (ShowBorder ? " border border-vapp-border" : "")
        + (ShowShadow ? " shadow-md" : "")
        + (OnClick.HasDelegate ? " cursor-pointer hover:bg-vapp-surface-3" : "")
        + (string.IsNullOrEmpty(AdditionalCssClass) ? "" : " " + AdditionalCssClass);

    private string ContainerStyle
    {
        get
        {
            var style = "container-type: inline-size;";
            if (ShowColoredBackground && !string.IsNullOrEmpty(BackgroundColor))
                style += BackgroundOpacity < 1
                    ? string.Create(CultureInfo.InvariantCulture, $" background-color: color-mix(in srgb, {BackgroundColor} {BackgroundOpacity * 100:0}%, transparent);")
                    : $" background-color: {BackgroundColor};";
            if (!string.IsNullOrEmpty(ForegroundColor))
                style += $" color: {ForegroundColor};";
            return style;
        }
    }

    /// <summary>
    /// Rules for the wide layout, applied by a container query on the card itself.
    /// </summary>
    private string WideLayoutCss
    {
        get
        {
            var rules = string.Create(CultureInfo.InvariantCulture,
                $"#{_id} .card-sections {{ flex-direction: row; }} #{_id} .card-section-one {{ width: {FirstColumnPercent}%; flex: none; }}");
            if (FirstColumnMaxWidth > 0)
                rules += string.Create(CultureInfo.InvariantCulture, $" #{_id} .card-section-one {{ max-width: {FirstColumnMaxWidth}px; }}");
            if (HasHero && HeroPosition == HeroPosition.Auto)
                rules += string.Create(CultureInfo.InvariantCulture,
                    $" #{_id} .card-body {{ flex-direction: row; }} #{_id} .card-hero {{ width: {HeroWidthPercent}%; height: auto; flex: none; }}");
            return string.Create(CultureInfo.InvariantCulture, $"@container (min-width: {NarrowWidthCutoff}px) {{ {rules} }}");
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!HasHero || !ShowTitleOnHero || HeroImageUrl == _measuredHeroImageUrl || VenusJS == null)
            return;
        _measuredHeroImageUrl = HeroImageUrl;
        try
        {
            var brightness = await VenusJS.GetImageBrightnessAsync(HeroImageUrl);
            _heroTextColor = await VenusJS.GetContrastingTextColorAsync(brightness);
            StateHasChanged();
        }
        catch (Exception)
        {
            // The image may not load (or allow reading); the title keeps its default white.
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _id);
        builder.AddAttribute(2, "class", ContainerClasses);
        builder.AddAttribute(3, "style", ContainerStyle);
        if (OnClick.HasDelegate)
            builder.AddAttribute(4, "onclick", OnClick);
        builder.OpenElement(5, "style");
        builder.AddContent(6, WideLayoutCss);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card-body flex " + (HasHero && HeroPosition == HeroPosition.Left ? "flex-row" : "flex-col"));
        if (HasHero)
            RenderHero(builder);
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "flex flex-col gap-2 p-4 min-w-0 grow");
        if (!(HasHero && ShowTitleOnHero))
            RenderTitle(builder, false);
        if (TwoSectionLayout)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "card-sections flex flex-col gap-4");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "card-section-one min-w-0");
            builder.AddContent(34, SectionOneContent);
            builder.CloseElement();
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "card-section-two min-w-0 grow");
            builder.AddContent(37, SectionTwoContent);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(38, ChildContent);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHero(RenderTreeBuilder builder)
    {
        var isLeft = HeroPosition == HeroPosition.Left;
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-hero relative bg-cover bg-center " + (isLeft ? "flex-none" : "w-full h-40"));
        builder.AddAttribute(12, "style", $"background-image: url('{HeroImageUrl}');" + (isLeft ? string.Create(CultureInfo.InvariantCulture, $" width: {HeroWidthPercent}%;") : ""));
        if (ShowTitleOnHero)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "absolute inset-x-0 bottom-0 p-4 text-white drop-shadow");
            if (!string.IsNullOrEmpty(_heroTextColor))
                builder.AddAttribute(15, "style", $"color: {_heroTextColor};");
            RenderTitle(builder, true);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderTitle(RenderTreeBuilder builder, bool onHero)
    {
        if (!string.IsNullOrEmpty(Title))
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "text-lg font-semibold truncate");
            builder.AddContent(42, Title);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Subtitle))
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", onHero ? "text-sm opacity-80" : "text-sm text-vapp-text-muted");
            if (!onHero && !string.IsNullOrEmpty(SubtitleColor))
                builder.AddAttribute(45, "style", $"color: {SubtitleColor};");
            builder.AddContent(46, Subtitle);
            builder.CloseElement();
        }
    }
}
