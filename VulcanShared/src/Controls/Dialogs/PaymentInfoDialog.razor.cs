/*
 * Shows the payment details of one license group's subscription and lets the user update the card
 * or cancel renewal. Show stores the group, opens the base dialog and starts loading the card
 * number and expiry from SalesApiConnector, which show "..." until the response arrives. The
 * update button hides this dialog and opens the sibling UpdateCreditCardDialog for the same group.
 * The cancel button asks for confirmation, then calls the sales API and reports the outcome in an
 * alert. Rendering and both actions read _group, which only Show assigns.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core.Response;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

public class PaymentInfoDialog : ComponentBase
{
    [Inject] private SalesApiConnector SalesApiConnector { get; set; }
    [Inject] private LicenseManager LicenseManager { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }
    [Inject] private IUserManager UserManager { get; set; }

    [Parameter]
    public Account Account { get; set; }

    private BaseDialog _baseDialog;
    /// <summary>
    /// The null-forgiving initializer silences nullable warnings; the real value comes from Show.
    /// </summary>
    private LicenseGroup _group = null!;

    /// <summary>
    /// Filled by GetCardInfoFromSalesApi and rendered as plain text; both start as "..." while
    /// loading.
    /// </summary>
    private string CreditCardNumber { get; set; }
    private string Expiration { get; set; }

    private UpdateCreditCardDialog _updateCreditCardDialog;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BaseDialog>(0);
        __builder.AddComponentParameter(1, "Title", (string)(Localizer["PaymentInfoDialog.Title"]));
        __builder.AddComponentParameter(2, "ShowCloseDialogButton", (bool)(true));
        __builder.AddComponentParameter(3, "Settings", (object)(new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = false, IsDraggable = true }));
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(5, "div");
            __builder2.AddAttribute(6, "class", "flex flex-col gap-2");
            // The displayed renewal date is two days before the group's Expiration, so an
            // Expiration at 00:00 on the 20th shows the 18th as yyyy-MM-dd.
            var renewalLeadTime = TimeSpan.FromDays(2);
            __builder2.OpenElement(7, "div");
            __builder2.AddAttribute(8, "class", "h3 pb-2");
            __builder2.AddContent(9, WelreLio.Cloud.UserManagement.Vulcan.LicenseManager.GetProductNameFromSku(_group.Sku));
            __builder2.AddContent(10, " ");
            __builder2.AddContent(11, Localizer["PaymentInfoDialog.Renews"]);
            __builder2.AddContent(12, " ");
            __builder2.AddContent(13, $"{_group.Expiration - renewalLeadTime:yyyy-MM-dd}");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(14, "\n\t    ");
            __builder2.OpenElement(15, "div");
            __builder2.AddAttribute(16, "class", "flex flex-row place-items-center gap-2");
            __builder2.OpenElement(17, "label");
            __builder2.AddAttribute(18, "class", "w-40");
            __builder2.AddContent(19, Localizer["PaymentInfoDialog.CreditCardNumber"]);
            __builder2.AddContent(20, ":");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(21, "\n\t\t    ");
            __builder2.OpenElement(22, "div");
            __builder2.AddContent(23, CreditCardNumber);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(24, "\n\t    ");
            __builder2.OpenElement(25, "div");
            __builder2.AddAttribute(26, "class", "flex flex-row place-items-center gap-2");
            __builder2.OpenElement(27, "label");
            __builder2.AddAttribute(28, "class", "w-40");
            __builder2.AddContent(29, Localizer["PaymentInfoDialog.Expiration"]);
            __builder2.AddContent(30, ":");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(31, "\n\t\t    ");
            __builder2.OpenElement(32, "div");
            __builder2.AddContent(33, Expiration);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(34, "\n\t    ");
            __builder2.OpenElement(35, "div");
            __builder2.AddAttribute(36, "class", "flex flex-row place-items-center gap-2");
            __builder2.AddMarkupContent(37, "<div class=\"w-40\"></div>\n\t\t    ");
            __builder2.OpenElement(38, "div");
            __builder2.AddAttribute(39, "class", "btn-quiet px-2 py-0 w-[180px]");
            // Wrapping the handler with this as receiver makes the component re-render after the
            // click is handled.
            __builder2.AddAttribute<MouseEventArgs>(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowUpdateCreditCardDialog));
            __builder2.AddContent(41, Localizer["PaymentInfoDialog.UpdateCard"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(42, "\n\t    ");
            __builder2.OpenElement(43, "div");
            __builder2.AddAttribute(44, "class", "flex flex-row place-items-center gap-2");
            __builder2.AddMarkupContent(45, "<div class=\"w-40\"></div>\n\t\t    ");
            __builder2.OpenElement(46, "div");
            __builder2.AddAttribute(47, "class", "btn-quiet px-2 py-0 w-[180px]");
            __builder2.AddAttribute<MouseEventArgs>(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestCancelRenewal));
            __builder2.AddContent(49, Localizer["PaymentInfoDialog.CancelRenewal"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.AddComponentReferenceCapture(50, (__value) => { _baseDialog = (BaseDialog)__value; });
        __builder.CloseComponent();
        __builder.AddMarkupContent(51, "\n\n");
        // Rendered outside BaseDialog as a sibling so it can be shown while this dialog is hidden;
        // the captured reference is used by ShowUpdateCreditCardDialog.
        __builder.OpenComponent<UpdateCreditCardDialog>(52);
        __builder.AddComponentReferenceCapture(53, (__value) => { _updateCreditCardDialog = (UpdateCreditCardDialog)__value; });
        __builder.CloseComponent();
    }

    public void Show(LicenseGroup group)
    {
        // _group is set before showing and loading because both the render and the API request
        // read it.
        _group = group;
        _baseDialog.Show();
        GetCardInfoFromSalesApi();
    }

    private async Task GetCardInfoFromSalesApi()
    {
        // Placeholders are rendered first, then the request runs on the thread pool; its results
        // are pushed to the UI through InvokeAsync.
        CreditCardNumber = "...";
        Expiration = "...";
        StateHasChanged();
        Task.Run(async () =>
        {
            // The response's Item1 holds the card number and Item2 the expiry string.
            var response = await SalesApiConnector.GetCardDetailsAsync(_group.SubscriptionId);
            if (response.IsSuccess())
            {
                CreditCardNumber = response.Item.Item1;
                Expiration = response.Item.Item2;
                // A four-character expiry gets a slash after its first two characters, so "1227"
                // becomes "12/27"; any other length is shown as received.
                if (Expiration.Length == 4)
                {
                    Expiration = Expiration.Remove(2) + "/" + Expiration.Substring(2);
                }
            }
            else
            {
                // On failure the error text replaces the card number, while Expiration keeps its
                // "..." placeholder.
                CreditCardNumber = Localizer["PaymentInfoDialog.ErrorRetrievingInfo"];
            }
            InvokeAsync(StateHasChanged);
        });
    }

    private void RequestCancelRenewal()
    {
        // The message embeds Expiration in long date format; the first button, keep services, has
        // a null action, and only the second runs CancelRenewalAsync.
        VenusSession.DisplayAlert($"{Localizer.Format("PaymentInfoDialog.ConfirmCancelRenewal", $"{_group.Expiration:D}")}", $"{Localizer["PaymentInfoDialog.CancelRenewal"]}?",
            [Localizer["PaymentInfoDialog.KeepServices"], Localizer["PaymentInfoDialog.ContinueCancellation"]],
            [null, new Func<Task>(CancelRenewalAsync)]);
    }

    private async Task CancelRenewalAsync()
    {
        // Either outcome is reported only through an alert; this dialog's fields and _group stay
        // unchanged.
        var response = await SalesApiConnector.CancelSubscriptionAsync(_group.SubscriptionId);
        if (response.IsSuccess())
        {
            VenusSession.DisplayAlert(Localizer["PaymentInfoDialog.SubscriptionCancelled"]);
        }
        else
        {
            VenusSession.DisplayAlert(Localizer["PaymentInfoDialog.ErrorCancelling"]);
        }
    }

    private void ShowUpdateCreditCardDialog()
    {
        // This dialog is hidden first so only the update dialog is visible, and it receives the
        // same group.
        _baseDialog.Hide();
        _updateCreditCardDialog.Show(_group);
    }


}
