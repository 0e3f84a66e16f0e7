/*
 * Renders a round account avatar. A Gravatar image built from the email address sits over a
 * coloured fallback that shows initials or a generic user icon, and an optional notification badge
 * can appear on top. OnParametersSet clears the image-failure flag and rebuilds the image URL
 * before each render, so a new email gets a fresh try. If the browser cannot load the image,
 * OnImageError sets the flag and the next render hides the img, showing the fallback beneath it.
 * Size picks both the box dimensions and the text size of the initials or icon.
 */
#nullable enable
using System.Security.Cryptography;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Cloud.Core; 

namespace VulcanShared.Controls;

public class AccountIcon : ComponentBase
{
    [Parameter] public bool DisableHover { get; set; } = false;
    [Parameter] public bool HideNotifications { get; set; } = false;

    [Parameter] public AccountIconSize Size { get; set; } = AccountIconSize.Medium;

    [Parameter] public string? FirstName { get; set; }

    [Parameter] public string? LastName { get; set; }

    [Parameter] public string? EmailAddress { get; set; }

    /// <summary>
    /// A positive count shows a numbered, pinging badge, and that badge takes precedence over the
    /// low-priority dot.
    /// </summary>
    [Parameter] public int UnreadNotificationsCount { get; set; }
    [Parameter] public bool HasUnreadLowPriorityNotifications { get; set; }

    /// <summary>
    /// Rebuilt in OnParametersSet: a fixed URL when there is no email, otherwise the URL built from
    /// the hashed address.
    /// </summary>
    private string? _gravatarUrl;
    /// <summary>
    /// Set by the img onerror callback and cleared whenever parameters arrive; while true, the img
    /// gets the hidden class.
    /// </summary>
    private bool _imageLoadFailed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relative");
        builder.OpenElement(2, "div");
        // The hover ring classes are added only when DisableHover is false, and overflow-hidden
        // clips the square image to the rounded circle.
        builder.AddAttribute(3, "class", GetSizeClasses() + " text-sm rounded-full ring-1 ring-vapp-border " + (!DisableHover ? "hover:ring-2 hover:ring-vapp-accent-primary" : "") + " text-white flex items-center justify-center transition ease-out overflow-hidden relative");
        builder.OpenElement(4, "img");
        builder.AddAttribute(5, "src", _gravatarUrl);
        // The image sits above the fallback because of z-10, so hiding it after a load failure
        // shows the absolutely positioned fallback div underneath.
        builder.AddAttribute(6, "class", "w-full h-full object-cover z-10 " + (_imageLoadFailed ? "hidden" : ""));
        // An EventCallback created with this component as receiver re-renders it after the handler
        // runs, so the hidden class applies right away.
        builder.AddAttribute(7, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnImageError));
        builder.CloseElement(); // img
        builder.AddMarkupContent(8, "\n        ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "absolute flex items-center justify-center w-full h-full");
        builder.AddAttribute(11, "style", "background-color: " + GetBackgroundColor());
        // With no email the fallback shows a user glyph instead of initials.
        if (EmailAddress == null)
        {
            builder.OpenElement(12, "i");
            builder.AddAttribute(13, "class", "fa-solid fa-user " + GetTextSizeClass());
            builder.CloseElement(); // i
        }
        else
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", GetTextSizeClass());
            builder.AddContent(16, AccountInitials);
            builder.CloseElement(); // initials div
        }
        builder.CloseElement(); // background div
        builder.CloseElement(); // icon div

        // HideNotifications suppresses both badge kinds, and the count badge wins when both
        // conditions hold.
        if (!HideNotifications && UnreadNotificationsCount > 0)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "absolute flex right-[-5px] top-[-3px] h-4 w-4 pointer-events-none z-20");
            builder.AddMarkupContent(19, "<span class=\"animate-ping absolute inline-flex h-full w-full rounded-full bg-vapp-accent-primary opacity-75\"></span>\n            ");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "relative rounded-full h-4 w-4 bg-vapp-accent-primary text-white text-2xs text-center");
            builder.AddContent(22, UnreadNotificationsCount);
            builder.CloseElement(); // count span
            builder.CloseElement(); // badge span
        }
        else if (!HideNotifications && HasUnreadLowPriorityNotifications)
        {
            builder.AddMarkupContent(23, "<span class=\"absolute flex right-[-4px] top-[-2px] pointer-events-none z-20\"><span class=\"relative rounded-full h-1.5 w-1.5 bg-vapp-accent-primary opacity-50\"></span></span>");
        }

        builder.CloseElement(); // relative div
    }

    protected override void OnParametersSet()
    {
        // Cleared so that an image which failed for earlier parameters is tried again.
        _imageLoadFailed = false;
        GetUserGravatar();
    }
    
    private void OnImageError()
    {
        _imageLoadFailed = true;
    }


	
    private void GetUserGravatar()
    {
        if (EmailAddress == null)
        {
            _gravatarUrl = "https://www.gravatar.com/avatar/000000000000000000000000000000000000000000000000000000?d=blank";
        }
        else
        {
	        var emailAddress = EmailAddress.Trim().ToLower();
	        using var sha = SHA256.Create();
	        // Compute hash from the bytes of text  
	        sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(emailAddress));

	        // Get hash result after compute it  
	        var result = sha.Hash!;

	        // Each of the 32 SHA-256 bytes becomes two hex digits, giving a 64-character string
	        // that is then lower-cased.
	        var strBuilder = new System.Text.StringBuilder();
	        for (int i = 0; i < result.Length; i++)
	        {
		        strBuilder.Append(result[i].ToString("X2"));
	        }

	        var hashedEmailAddress = strBuilder.ToString().ToLower();
	        // The d=blank option asks Gravatar for a transparent image when the address has no
	        // avatar, so the coloured fallback stays visible.
	        _gravatarUrl = "https://www.gravatar.com/avatar/" + hashedEmailAddress + "?d=blank";
        }
    }
        
    /// <summary>
    /// Joins the upper-cased first characters of FirstName and LastName and skips either one when
    /// it is null or empty. For example, Ann and lee give AL, a last name of Lee alone gives L, and
    /// neither gives an empty string. It returns ? only when there is no email, a case the render
    /// path draws as an icon instead.
    /// </summary>
    string? AccountInitials
    {
        get
        {
            if (EmailAddress == null)
            {
                return "?";
            }
            
            var accountInitials = "";
            if ((FirstName?.Length ?? 0) > 0)
            {
                // Remove(1) keeps only the first character; the length check above stops it from
                // throwing on an empty string.
                accountInitials += FirstName!.Remove(1).ToUpper();
            }
            if ((LastName?.Length ?? 0) > 0)
            {
                accountInitials += LastName!.Remove(1).ToUpper();
            }
            return accountInitials;
        }
    }
    
    /// <summary>
    /// Without an email the colour is grey. Otherwise the email's hash code modulo 360 picks the
    /// hue of a muted HSL colour, e.g. a hash code of 1000 gives hsl(280, 25%, 50%).
    /// </summary>
    private string GetBackgroundColor()
    {
        if (EmailAddress == null)
        {
            return "#888888";
        }
        
        var hash = EmailAddress.GetHashCode() % 360;
        var backgroundColor = $"hsl({hash}, 25%, 50%)";
        return backgroundColor;
    }

    /// <summary>
    /// Any value not listed falls back to the Medium dimensions.
    /// </summary>
    private string GetSizeClasses()
    {
        return Size switch
        {
			AccountIconSize.Small => "w-4 h-4",
			AccountIconSize.Medium => "w-6 h-6",
			AccountIconSize.Large => "w-8 h-8",
			AccountIconSize.ExtraLarge => "w-12 h-12",
			_ => "w-6 h-6"
		};
    }
    
    /// <summary>
    /// Medium adds no class, so the text-sm set on the container applies.
    /// </summary>
    private string GetTextSizeClass()
    {
        return Size switch
        {
			AccountIconSize.Small => "text-xs",
			AccountIconSize.Medium => "",
			AccountIconSize.Large => "text-lg",
			AccountIconSize.ExtraLarge => "text-2xl",
			_ => ""
		};
    }

    public enum AccountIconSize
    {
        Small,
        Medium,
        Large,
        ExtraLarge
    }
}
