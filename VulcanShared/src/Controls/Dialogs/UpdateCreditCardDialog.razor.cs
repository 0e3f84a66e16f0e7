/*
 * Renders a card-update form inside a BaseDialog, checks the card number, expiry and CVC as the
 * user edits them, and sends the cleaned details to SalesApiConnector for the subscription of the
 * LicenseGroup given to Show. Each edit runs ValidateInput(false), which recomputes the first
 * error and _disableSubmit but keeps the message hidden. Only a submit, by button or Enter, runs
 * it with true so the error becomes visible. Show must be called after the first render, since
 * _baseDialog comes from a reference capture, and before any submit, since the request reads
 * _group.SubscriptionId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement.Vulcan;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus;

namespace VulcanShared.Controls.Dialogs
{
    public class UpdateCreditCardDialog: ComponentBase
    {
        #region Dependencies

        [Inject]
        private SalesApiConnector SalesApiConnector { get; set; } = null!;

        [Inject]
        private LicenseManager LicenseManager { get; set; } = null!;

        [Inject]
        private WelreLio.Sys.ILocalizer Localizer { get; set; } = null!;

        [Inject]
        private VenusSession VenusSession { get; set; } = null!;

        [Inject]
        private WelreLio.Cloud.Core.IUserManager UserManager { get; set; } = null!;

        #endregion

        #region variables
        private string _month = "01";
        /// <summary>
        /// The default expiry year is two years after the current local year, so it is inside the
        /// Years list.
        /// </summary>
        private string _year = (DateTime.Now.Year + 2).ToString();
        /// <summary>
        /// Two-digit month strings; int.Parse turns them into 1 to 12 for validation and for the
        /// sales call.
        /// </summary>
        private List<string> _months = new() { "01", "02", "03", "04", "05", "06", "07", "08", "09", "10", "11", "12" };
        /// <summary>
        /// Starts true so nothing is sent before a validation pass has succeeded.
        /// </summary>
        private bool _disableSubmit = true;
        private string? _creditCardNumber;
        private string? _cvc;

        /// <summary>
        /// Only keep dashes and numbers
        /// </summary>
        private string? CreditCardNumber
        {
            get => _creditCardNumber;
            set
            {
                if (_creditCardNumber != value) _creditCardNumber = value;

                // Strips everything except digits, dashes and spaces, then revalidates quietly, so
                // the field and _disableSubmit follow each keystroke; for example '4111-abc 1111'
                // is stored as '4111- 1111'.
                _creditCardNumber = System.Text.RegularExpressions.Regex.Replace(value!, @"[^0-9\- ]", "");

                ValidateInput(false);
            }
        }

        /// <summary>
        /// Only keep numbers
        /// </summary>
        private string? CVC
        {
            get => _cvc;
            set
            {
                if (_cvc != value) _cvc = value;

                // Keeps digits only, so a CVC set through here always passes the digit comparison
                // in IsValidCvc and can fail only on length.
                _cvc = System.Text.RegularExpressions.Regex.Replace(value!, @"[^0-9]", "");

                ValidateInput(false);
            }
        }

        private List<string> Years
        {
            get
            {
                // Built anew on every read: the current local year and the 15 after it, 16 entries
                // in all.
                var currentYear = DateTime.Now.Year;
                List<string> years = new();
                for (int i = 0; i <= 15; i++)
                {
                    years.Add((currentYear + i).ToString());
                }
                return years;
            }
        }

        /// <summary>
        /// _error holds the message of the first failing check and is rendered only while
        /// _showError is true.
        /// </summary>
        string? _error;
        bool _showError;

        #endregion

        #region rendering
        /// <summary>
        /// Sequence numbers are fixed literals so Blazor can match frames between renders; changing
        /// or reusing them alters how elements are diffed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BaseDialog>(0);
            builder.AddComponentParameter(1, "Title", Localizer["UpdateCreditCardDialog.Title"]);
            builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
            builder.AddComponentParameter(3, "CustomSubmitButtonLabel", Localizer["UpdateCreditCardDialog.Update"]);
            builder.AddComponentParameter(4, "ShowSubmitButton", true);
            builder.AddComponentParameter(5, "ShowCancelButton", true);
            // BaseDialog gets true once OnSubmitAsync finishes, whether or not validation let the
            // request go out.
            builder.AddComponentParameter(6, "OnSubmitAsync", new Func<Task<bool>>(async () =>
            {
                await OnSubmitAsync();
                return true;
            }));
            builder.AddComponentParameter(7, "Settings", new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = false, IsDraggable = true });
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(9, "div");
                content.AddAttribute(10, "class", "grid grid-cols-[150px_auto] gap-2");

                content.OpenElement(11, "label");
                content.AddContent(12, Localizer["UpdateCreditCardDialog.CardNumber"]);
                content.AddContent(13, ":");
                content.CloseElement();

                content.OpenElement(15, "input");
                content.AddAttribute(16, "class", "text-input");
                content.AddAttribute(17, "type", "text");
                content.AddAttribute(18, "placeholder", "1234-5678-9012-3456");
                content.AddAttribute(19, "spellcheck", "false");
                // Enter submits and Escape hides; the CVC input uses the same handler.
                content.AddAttribute(20, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDownAsync));
                content.AddAttribute(21, "value", BindConverter.FormatValue(CreditCardNumber));
                // Each input event runs the CreditCardNumber setter, so filtering and validation
                // happen per keystroke; SetUpdatesAttributeName tells the renderer the browser
                // changes value itself.
                content.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, value => CreditCardNumber = value, CreditCardNumber));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();

                content.OpenElement(24, "label");
                content.AddContent(25, Localizer["UpdateCreditCardDialog.CardExpiration"]);
                content.AddContent(26, ":");
                content.CloseElement();

                content.OpenElement(28, "div");
                content.AddAttribute(29, "class", "flex place-items-center gap-2");

                content.OpenComponent<SelectDropDownControl>(30);
                content.AddComponentParameter(31, "Class", "py-1");
                content.AddComponentParameter(32, "Label", _month);
                content.AddComponentParameter(33, "Items", _months);
                // Picking a month revalidates, because the expiry check depends on both month and
                // year.
                content.AddComponentParameter(34, "OnItemClickedAsync", new Func<string, Task>(val =>
                {
                    _month = val;
                    ValidateInput(false);
                    return Task.CompletedTask;
                }));
                content.CloseComponent();

                content.OpenComponent<SelectDropDownControl>(36);
                content.AddComponentParameter(37, "Class", "py-1");
                content.AddComponentParameter(38, "Label", _year);
                content.AddComponentParameter(39, "Items", Years);
                content.AddComponentParameter(40, "OnItemClickedAsync", new Func<string, Task>(val =>
                {
                    _year = val;
                    ValidateInput(false);
                    return Task.CompletedTask;
                }));
                content.CloseComponent();

                content.CloseElement();

                content.OpenElement(42, "label");
                content.AddContent(43, Localizer["UpdateCreditCardDialog.CVC"]);
                content.AddContent(44, ":");
                content.CloseElement();

                content.OpenElement(46, "input");
                content.AddAttribute(47, "class", "text-input");
                content.AddAttribute(48, "type", "text");
                content.AddAttribute(49, "placeholder", "000");
                content.AddAttribute(50, "spellcheck", "false");
                content.AddAttribute(51, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDownAsync));
                content.AddAttribute(52, "value", BindConverter.FormatValue(CVC));
                content.AddAttribute(53, "oninput", EventCallback.Factory.CreateBinder(this, value => CVC = value, CVC));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();

                content.CloseElement();

                // Shown only after a submit attempt; a later keystroke or dropdown pick calls
                // ValidateInput(false) and hides it again.
                if (!string.IsNullOrEmpty(_error) && _showError)
                {
                    content.OpenElement(54, "div");
                    content.AddAttribute(55, "class", "pt-2 text-vapp-accent-danger");
                    content.AddContent(56, _error);
                    content.CloseElement();
                }
            }));
            // Captures the dialog instance that Show, the key handler and submit rely on; it stays
            // unset until this component first renders.
            builder.AddComponentReferenceCapture(57, value => _baseDialog = (BaseDialog)value);
            builder.CloseComponent();
        }
        #endregion

        #region validation
        /// <summary>
        /// Validates the input
        /// </summary>
        /// <param name="showError"></param>
        private void ValidateInput(bool showError)
        {
            // Checks run in a fixed order, card, CVC, then expiry, and stop at the first failure,
            // so only one message is kept. The finally block rerenders on every path, early
            // returns included, so the error text stays current.
            try
            {
                _showError = showError;

                if (!IsValidCardNumber(CreditCardNumber))
                {
                    _error = "Please enter a valid card number.";
                    _disableSubmit = true;
                    return;
                }

                if (!IsValidCvc(CVC))
                {
                    _error = "Please enter a valid CVC.";
                    _disableSubmit = true;
                    return;
                }

                if (!IsValidExpiration(_month, _year))
                {
                    _error = "Expiration must be in the future.";
                    _disableSubmit = true;
                    return;
                }

                //No errors, enable submit
                _disableSubmit = false;
                _error = null;
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Checks if the card number is valid
        /// </summary>
        /// <param name="cardNumber"></param>
        /// <returns></returns>
        public bool IsValidCardNumber(string cardNumber)
        {
            // Null or empty fails at once; otherwise only digits are kept and fewer than 13 of
            // them fail.
            if (string.IsNullOrEmpty(cardNumber)) return false;

            // Remove any non-digit characters
            cardNumber = System.Text.RegularExpressions.Regex.Replace(cardNumber, @"[^0-9]", "");

            // Check length (credit card numbers have at least 13 digits)
            if (cardNumber.Length < 13) return false;

            // Convert string to array of integers
            var numbers = new int[cardNumber.Length];
            for (int i = 0; i < cardNumber.Length; i++)
            {
                // After the replace each character is a digit, so int.Parse cannot fail here.
                numbers[i] = int.Parse(cardNumber[i].ToString());
            }

            // Step 1: Double every second digit from right to left
            for (int i = numbers.Length - 2; i >= 0; i -= 2)
            {
                // Starting from the second-to-last digit keeps the right parity for odd and even
                // lengths. Example '4111111111111111': index 0 and the seven other even indices
                // are doubled, 4 to 8 and 1 to 2 seven times, giving 8 + 14, plus eight undoubled
                // 1s, so the sum is 30 and the number passes.
                numbers[i] *= 2;
                // If doubling results in a two-digit number, subtract 9
                if (numbers[i] > 9)
                {
                    // Same as adding the two digits of the product: 7 doubled is 14, and 14 − 9 =
                    // 5 = 1 + 4.
                    numbers[i] -= 9;
                }
            }
            // Step 2: Sum all digits
            int sum = numbers.Sum();

            // Step 3: Check if sum is divisible by 10
            return sum % 10 == 0;
        }

        /// <summary>
        /// Checks if the cvc is valid
        /// </summary>
        /// <param name="cvc"></param>
        /// <returns></returns>
        public bool IsValidCvc(string cvc)
        {
            if (string.IsNullOrEmpty(cvc)) return false;

            // Comparing the digits-only copy with the input rejects any CVC that contains another
            // character.
            var onlyNumbers = System.Text.RegularExpressions.Regex.Replace(cvc, @"[^0-9]", "");
            if (onlyNumbers != cvc) return false;

            //CVC should be 3 or 4 numbers
            if (cvc.Length < 3 || cvc.Length > 4) return false;

            return true;
        }

        /// <summary>
        /// Checks if the expiration is valid
        /// </summary>
        /// <param name="month"></param>
        /// <param name="year"></param>
        /// <returns></returns>
        public bool IsValidExpiration(string month, string year)
        {
            // Compared with the UTC year and month; a later year passes outright. In the current
            // year the chosen month may equal the current month, so a card expiring this month is
            // accepted. int.Parse throws on non-numeric text; here the values come from the month
            // list and Years.
            if (DateTime.UtcNow.Year < int.Parse(year)) return true;
            if(DateTime.UtcNow.Year == int.Parse(year))
            {
                return DateTime.UtcNow.Month <= int.Parse(month); //Month is valid
            }
            //Year is not valid
            return false;
        }
        #endregion

        #region event handling
        private async Task HandleOnKeyDownAsync(KeyboardEventArgs args)
        {
            // Enter goes through the same validation and request path as the submit button.
            if (args.Key == "Enter")
            {
                await OnSubmitAsync();
            }
            if (args.Key == "Escape")
            {
                _baseDialog!.Hide();
            }
        }
        #endregion

        #region submit
        private async Task OnSubmitAsync()
        {
            // Passing true makes any error visible; the early return leaves the dialog open with
            // that message.
            ValidateInput(true);
            if (_disableSubmit) return;            
            
            // Dashes and spaces are removed so only digits reach the sales call; the CVC is
            // already digits only.
            string cardNumber = System.Text.RegularExpressions.Regex.Replace(CreditCardNumber!, @"[^0-9]", "");
            var response = await SalesApiConnector.UpdateCreditCardAsync(_group.SubscriptionId, cardNumber!, int.Parse(_month), int.Parse(_year), CVC!);

            // The dialog is hidden before the alert, on success and failure alike.
            _baseDialog!.Hide();
            if (response.IsSuccess())
            {
                VenusSession.DisplayAlert(Localizer["PaymentInfoDialog.CreditCardUpdated"]);
            }
            else
            {
                VenusSession.DisplayAlert(Localizer["PaymentInfoDialog.ErrorUpdatingCreditCard"]);
            }
        }
        #endregion

        #region show
        /// <summary>
        /// Stores the target group for OnSubmitAsync and opens the dialog; earlier input is kept
        /// and validation is not rerun.
        /// </summary>
        public void Show(LicenseGroup group)
        {
            _group = group;            
            _baseDialog!.Show();
        }

        private BaseDialog _baseDialog = null!;
        private LicenseGroup _group = null!;
        #endregion
    }
}
