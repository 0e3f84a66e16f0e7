/*
 * Renders a subscription purchase dialog that offers a monthly and an annual SKU, loads their
 * store prices, and lets the user buy or restore purchases and then confirm them with the server.
 * Show opens the wrapped BaseDialog and, when in-app purchasing is enabled, starts a background
 * load of both product details; the price text replaces spinners once both have arrived. Clicking
 * a card changes _currentSku, which drives the card borders and the renewal sentence.
 * MakePurchaseAsync and RestorePurchasesAsync share the _isProcessing flag and both call
 * CheckForAppPurchasesViaServerAsync, which claims the store receipt on the server and then
 * refreshes account, cache and navigation state.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs
{
    public class PurchaseDialog : VenusComponentBase
    {
        /// <summary>
        /// One static logger shared by every instance of the dialog; purchase steps and results are
        /// written to it.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(typeof(PurchaseDialog).FullName);

        /// <summary>
        /// Builds the markup by hand: each element gets a fixed sequence number, and the two
        /// branches of each if/else use separate numbers so the renderer's diff can tell the
        /// loading and loaded trees apart. Changing or reusing a number inside a branch can make
        /// the diff patch the wrong nodes.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<BaseDialog>(0);
            __builder.AddComponentParameter(1, "ShowCloseDialogButton", true);
            // The dialog shows its own close button, spans the full width on narrow screens and
            // blurs the page behind it.
            __builder.AddComponentParameter(2, "Settings", new BaseDialog.DialogSettings() { IsFullPageWidthWhenNarrow = true, BlurBackground = true });

            __builder.AddAttribute(3, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(4, "div");
                __builder2.AddAttribute(5, "class", "flex flex-col gap-8 pb-10");
                __builder2.AddMarkupContent(6, "<div class=\"max-w-[30rem]\"><img class=\"hidden dark:block w-[80%]\" src=\"_content/VulcanShared/images/WelreLio-Logo-Wide-Dark.svg\" alt=\"WelreLio Logo\">\n            <img class=\"block dark:hidden w-[80%]\" src=\"_content/VulcanShared/images/WelreLio-Logo-Wide.svg\" alt=\"WelreLio Logo\"></div>\n        ");
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "pl-4 font-bold");
                __builder2.AddContent(9, Localizer["PurchaseDialog.Title", 0]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(10, "\n        ");
                __builder2.OpenElement(11, "div");
                __builder2.AddAttribute(12, "class", "grid grid-cols-[20px,1fr] gap-x-2 gap-y-1 items-start pl-8");
                __builder2.AddMarkupContent(13, "<i class=\"pt-1 text-vapp-accent-primary fas fa-circle-check\"></i>");
                __builder2.OpenElement(14, "span");
                __builder2.AddContent(15, Localizer["PurchaseDialog.Bullet1", 0]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(16, "\n            <i class=\"pt-1 text-vapp-accent-primary fas fa-circle-check\"></i>");
                __builder2.OpenElement(17, "span");
                __builder2.AddContent(18, Localizer["PurchaseDialog.Bullet2", 0]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(19, "\n            <i class=\"pt-1 text-vapp-accent-primary fas fa-circle-check\"></i>");
                __builder2.OpenElement(20, "span");
                __builder2.AddContent(21, Localizer["PurchaseDialog.Bullet3", 0]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(22, "\n            <i class=\"pt-1 text-vapp-accent-primary fas fa-circle-check\"></i>");
                __builder2.OpenElement(23, "span");
                __builder2.AddContent(24, Localizer["PurchaseDialog.Bullet4", 0]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(25, "\n            <i class=\"pt-1 text-vapp-accent-primary fas fa-circle-check\"></i>");
                __builder2.OpenElement(26, "span");
                __builder2.AddContent(27, Localizer["PurchaseDialog.Bullet5", 0]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(28, "\n        ");
                __builder2.OpenElement(29, "div");
                __builder2.AddAttribute(30, "class", "flex flex-row gap-4");
                __builder2.OpenElement(31, "div");
                // The card's border comes from GetClasses, so it is recomputed on every render
                // after Select changes _currentSku.
                __builder2.AddAttribute(32, "class", "w-full rounded-2xl " + GetClasses(WelreLioSku.ProMonthly));
                // Clicking the card only records the SKU; the event callback makes the component
                // render again, which moves the highlight to that card.
                __builder2.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Select(WelreLioSku.ProMonthly)));
                __builder2.OpenElement(34, "span");
                __builder2.AddAttribute(35, "class", "text-vapp-text-secondary");
                __builder2.AddContent(36, Localizer["PurchaseDialog.Monthly", 0]);
                __builder2.CloseElement();

                // A spinner stands in for the price until Show has loaded both product details,
                // because _monthly is null before then and PriceString cannot be read.
                if (!_isReady)
                {
                    __builder2.OpenComponent<Spinner>(37);
                    __builder2.AddComponentParameter(38, "Size", "15px");
                    __builder2.CloseComponent();
                }
                else
                {
                    __builder2.OpenElement(39, "div");
                    __builder2.AddContent(40, _monthly.PriceString);
                    __builder2.AddContent(41, "/");
                    __builder2.AddContent(42, Localizer["PurchaseDialog.Month", 0]);
                    __builder2.CloseElement();
                }

                __builder2.CloseElement();
                __builder2.AddMarkupContent(43, "\n            ");
                __builder2.OpenElement(44, "div");
                __builder2.AddAttribute(45, "class", "w-full rounded-2xl " + GetClasses(WelreLioSku.ProAnnual));
                __builder2.AddAttribute(46, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Select(WelreLioSku.ProAnnual)));

                // While loading, the annual card still shows its label beside the spinner; once
                // loaded, the label, discount badge and price share one div.
                if (!_isReady)
                {
                    __builder2.OpenElement(47, "span");
                    __builder2.AddAttribute(48, "class", "text-vapp-text-secondary pr-2");
                    __builder2.AddContent(49, Localizer["PurchaseDialog.Annual", 0]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(50, "\n                    ");
                    __builder2.OpenComponent<Spinner>(51);
                    __builder2.AddComponentParameter(52, "Size", "15px");
                    __builder2.CloseComponent();
                }
                else
                {
                    __builder2.OpenElement(53, "div");
                    __builder2.OpenElement(54, "span");
                    __builder2.AddAttribute(55, "class", "text-vapp-text-secondary pr-2");
                    __builder2.AddContent(56, Localizer["PurchaseDialog.Annual", 0]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(57, "\n                        ");
                    __builder2.OpenElement(58, "span");
                    __builder2.AddAttribute(59, "class", "bg-vapp-accent-success text-vapp-text-on-accent rounded-full px-2 py-0.5 text-sm");
                    __builder2.AddContent(60, "Save ");
                    // The badge text is computed from both loaded prices, so it is rendered only
                    // in the ready branch.
                    __builder2.AddContent(61, AnnualDiscount);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(62, "\n                        <br>\n                        ");
                    __builder2.AddContent(63, _annual.PriceString);
                    __builder2.AddContent(64, "/");
                    __builder2.AddContent(65, Localizer["PurchaseDialog.Year", 0]);
                    __builder2.CloseElement();
                }

                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(66, "\n        ");
                __builder2.OpenElement(67, "div");
                __builder2.AddAttribute(68, "class", "flex flex-col gap-1");
                __builder2.OpenElement(69, "div");
                __builder2.AddAttribute(70, "class", "btn w-fit px-8 py-4 mb-2 rounded-full mx-auto text-lg font-bold");
                // MakePurchaseAsync ignores repeated clicks while _isProcessing is set, so the
                // button cannot start a second purchase.
                __builder2.AddAttribute(71, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, MakePurchaseAsync));

                // While a purchase or restore runs, the button shows a spinner and the processing
                // text instead of the call to action.
                if (_isProcessing)
                {
                    __builder2.OpenElement(72, "span");
                    __builder2.AddAttribute(73, "class", "flex flex-row items-center gap-2");
                    __builder2.OpenComponent<Spinner>(74);
                    __builder2.CloseComponent();
                    __builder2.OpenElement(75, "div");
                    __builder2.AddContent(76, Localizer["PurchaseDialog.Processing", 0]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenElement(77, "span");
                    __builder2.AddContent(78, Localizer["PurchaseDialog.GetWelreLioPro", 0]);
                    __builder2.CloseElement();
                }

                __builder2.CloseElement();
                __builder2.AddMarkupContent(79, "\n            ");
                __builder2.OpenElement(80, "div");
                __builder2.AddAttribute(81, "class", "text-center text-sm");
                __builder2.AddContent(82, Localizer["PurchaseDialog.CancelAnytime", 0]);
                __builder2.AddContent(83, " ");
                // The renewal sentence follows the selected card, so it changes as soon as the
                // user picks the other SKU.
                __builder2.AddContent(84, RenewalPeriod);
                __builder2.AddContent(85, ".");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(86, "\n            ");
                __builder2.OpenElement(87, "div");
                __builder2.AddAttribute(88, "class", "text-center text-sm text-link");
                __builder2.OpenElement(89, "span");
                // Restore, terms and privacy links are plain spans with click handlers rather than
                // anchors, so every navigation goes through the methods below.
                __builder2.AddAttribute(90, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RestorePurchasesAsync));
                __builder2.AddContent(91, Localizer["PurchaseDialog.RestorePurchases", 0]);
                __builder2.CloseElement();
                __builder2.AddContent(92, " ");
                __builder2.OpenElement(93, "span");
                __builder2.AddAttribute(94, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, TermsOfUse));
                __builder2.AddContent(95, Localizer["PurchaseDialog.TermsOfUse", 0]);
                __builder2.CloseElement();
                __builder2.AddContent(96, " ");
                __builder2.OpenElement(97, "span");
                __builder2.AddAttribute(98, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, PrivacyPolicy));
                __builder2.AddContent(99, Localizer["PurchaseDialog.PrivacyPolicy", 0]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            // Stores the rendered BaseDialog so Show and MakePurchaseAsync can open and close it;
            // the field stays null until the first render has run.
            __builder.AddComponentReferenceCapture(100, (__value) => { _baseDialog = (global::Venus.Controls.Dialogs.BaseDialog)__value; });
            __builder.CloseComponent();
        }

        /// <summary>
        /// Null before the first render, which is why Show calls it with the null-conditional
        /// operator.
        /// </summary>
        private BaseDialog _baseDialog;
        [CascadingParameter] public IPageContext PageContext { get; set; }
        private bool IsDeku => BackendPlatformInfo.IsDeku;
        /// <summary>
        /// Stays null until the background load in Show returns it, and PriceString is read only
        /// after _isReady is set.
        /// </summary>
        private ProductDetails _monthly;
        private ProductDetails _annual;
        /// <summary>
        /// Becomes true only when both product details were loaded; it is never reset, so a later
        /// Show skips the reload.
        /// </summary>
        private bool _isReady;
        /// <summary>
        /// Shared by purchase and restore so only one store operation runs at a time and the button
        /// shows its busy state.
        /// </summary>
        private bool _isProcessing;

        /// <summary>
        /// Annual saving relative to twelve monthly payments, formatted as a whole-number
        /// percentage. For example, with monthly price 10 and annual price 60: 120 / 60 = 2, minus
        /// 1 gives 1, times 100 gives "100%". Both products must already be loaded.
        /// </summary>
        private string AnnualDiscount => $"{((_monthly.Price * 12) / (_annual.Price) - 1) * 100:N0}%";

        /// <summary>
        /// Any SKU other than the monthly one falls through to the annual period text.
        /// </summary>
        private string RenewalPeriod => _currentSku switch
        {
            WelreLioSku.ProMonthly => Localizer["PurchaseDialog.MonthlyPeriod", 0],
            _ => Localizer["PurchaseDialog.AnnualPeriod", 0]
        };

        /// <summary>
        /// The interaction manager is initialized once with the cascaded page context;
        /// CheckForAppPurchasesViaServerAsync relies on it later to navigate.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                InteractionManager.Initialize(PageContext);
            }
        }

        /// <summary>
        /// Opens the dialog at once, then loads prices in the background so the dialog appears
        /// before the store answers.
        /// </summary>
        public void Show()
        {
            _baseDialog?.Show();

            // Skipped when in-app purchasing is off, in which case the spinners remain, or when
            // prices were loaded on an earlier Show.
            if (BackendPlatformInfo.EnableInAppPurchasing && !_isReady)
            {
                // InvokeAsync runs the load on the component's dispatcher so StateHasChanged is
                // called from the right context; the task is discarded, so the caller of Show does
                // not wait for it.
                _ = InvokeAsync(
                    async () =>
                    {
                        // Waits 500 ms before the first store call, then fetches the monthly and
                        // annual details one after the other.
                        await Task.Delay(500);
                        _monthly = await StoreService.GetProductDetailsAsync(WelreLioSku.ProMonthly);
                        _annual = await StoreService.GetProductDetailsAsync(WelreLioSku.ProAnnual);

                        // If either lookup returns null, _isReady stays false, the spinners
                        // remain, and the next Show tries again.
                        if (_monthly != null && _annual != null)
                        {
                            _isReady = true;
                            StateHasChanged();
                        }
                    }
                );
            }
        }

        /// <summary>
        /// The annual SKU is preselected, so it is what gets bought if the user never clicks a
        /// card.
        /// </summary>
        private WelreLioSku _currentSku = WelreLioSku.ProAnnual;

        private void Select(WelreLioSku sku)
        {
            _currentSku = sku;
        }

        /// <summary>
        /// Both variants keep border-2 and p-4 so the cards do not shift size; only the border
        /// colour changes, and the unselected card gets a pointer cursor.
        /// </summary>
        private string GetClasses(WelreLioSku sku)
        {
            return sku == _currentSku ? "border-2 border-vapp-accent-primary p-4" : "border-2 border-vapp-border-subtle p-4 cursor-pointer";
        }

        /// <summary>
        /// Buys the selected SKU through the store and, if the store reports success, has the
        /// server claim it; on full success the user is told and the dialog closes.
        /// </summary>
        private async Task MakePurchaseAsync()
        {
            if (_isProcessing)
            {
                return;
            }

            // Server availability is checked before _isProcessing is set, so an unavailable server
            // produces only an alert and the button never shows the busy state.
            var connector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);

            if (!await connector.IsServerAvailableAsync())
            {
                VenusSession.DisplayAlert(Localizer["PurchaseDialog.ServerUnavailable", 0]);
                return;
            }

            // StateHasChanged is called before the long store call so the busy spinner appears
            // while the purchase dialog of the platform is open.
            _isProcessing = true;
            StateHasChanged();

            logger.Info(LogMessage.Create($"Initializing purchase for SKU: {_currentSku} for user: {ClientInfo.UserId}"));

            bool flag = await StoreService.PurchaseAsync(_currentSku, ClientInfo.UserId);
            logger.Info(LogMessage.Create($"Purchase result: {flag}"));

            // A false store result ends the purchase with no alert from this method; the dialog
            // stays open for another attempt.
            if (flag)
            {
                if (await CheckForAppPurchasesViaServerAsync())
                {
                    VenusSession.DisplayAlert(Localizer["PurchaseDialog.PurchaseSucceeded", 0]);
                    _baseDialog.Close();
                }
            }

            // Reached after both success and failure results, so the button returns to its normal
            // state; on success the dialog has already been closed.
            _isProcessing = false;
            StateHasChanged();
        }

        /// <summary>
        /// Sends the store's purchase data to the server to claim it, and on success refreshes
        /// local state; returns true only when the server confirms the claim. Every failure path
        /// shows the server-update alert itself, so callers do not need to.
        /// </summary>
        private async Task<bool> CheckForAppPurchasesViaServerAsync()
        {
            logger.Info(LogMessage.Create($"Checking for app purchases via server for user: {ClientInfo.UserId}"));
            var appPurchasesData = await StoreService.GetAppPurchasesDataAsync(true);

            // Null data means there is nothing to send, so the claim is not attempted.
            if (appPurchasesData == null)
            {
                logger.Info(LogMessage.Create($"App purchases data is null."));
                VenusSession.DisplayAlert(Localizer["PurchaseDialog.ServerUpdateFailed", 0]);
                return false;
            }

            // Update server
            string shortenedData = appPurchasesData.Data.Length > 100 ? appPurchasesData.Data.Substring(0, 100) : appPurchasesData.Data;
            // Only the first 100 characters are logged, and "..." is appended even when the data
            // was shorter; for 250 characters of data the log holds characters 0 to 99.
            logger.Info(LogMessage.Create($"Got app purchases data: {shortenedData}..."));

            var connector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);
            logger.Info(LogMessage.Create($"Get server logic connector: {connector != null}"));
            GenericResponse<bool> response = await connector.ClaimThirdPartyPurchaseAsync(appPurchasesData.OsType, appPurchasesData.Data);

            // Success needs both a successful response and a true Item; a successful call that
            // returns false counts as a failure.
            if (response.IsSuccess() && response.Item)
            {
                logger.Info(LogMessage.Create($"ClaimThirdPartyPurchase succeeded"));
                // Pending store purchases are finished only after the server has accepted the
                // claim, then the code waits two seconds before refreshing the account from the
                // server.
                await StoreService.FinishPendingPurchasesAsync();
                await Task.Delay(2000);

                // The refresh asks for license-change notification, and the cache clear is limited
                // neither to local nor to remote data, so both are dropped.
                await UserManager.RefreshAccountInfoFromServerAsync(ClientInfo.UserId, notifyOfLicenseChange: true);
                await BrainProvider.ClearBrainsCacheAsync(ClientInfo.UserId, localOnly: false, remoteOnly: false);

                // Navigates again to the current URI so the page reloads with the new account
                // state; this uses the manager initialized in OnAfterRender.
                await InteractionManager.HandleNavigateToBrainAsync(new(NavigationManager.Uri, true, false, true));

                return true;
            }

            logger.Info(LogMessage.Create($"ClaimThirdPartyPurchase failed"));
            VenusSession.DisplayAlert(Localizer["PurchaseDialog.ServerUpdateFailed", 0]);
            return false;
        }

        /// <summary>
        /// Uses the same guard, availability check and busy-state handling as MakePurchaseAsync,
        /// but asks the store to restore earlier purchases instead of buying.
        /// </summary>
        private async Task RestorePurchasesAsync()
        {
            if (_isProcessing)
            {
                return;
            }

            var connector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);

            if (!await connector.IsServerAvailableAsync())
            {
                VenusSession.DisplayAlert(Localizer["PurchaseDialog.ServerUnavailable", 0]);
                return;
            }

            _isProcessing = true;
            StateHasChanged();

            bool result = await StoreService.RestorePurchasesAsync(ClientInfo.UserId);

            if (!result)
            {
                VenusSession.DisplayAlert(Localizer["PurchaseDialog.RestorePurchasesFailed", 0]);
            }
            else
            {
                // The restore-success alert is shown before the server claim, so a failed claim
                // adds a second alert; the claim's boolean result is not used here and the dialog
                // stays open.
                VenusSession.DisplayAlert(Localizer["PurchaseDialog.RestorePurchasesSucceeded", 0]);
                await CheckForAppPurchasesViaServerAsync();
            }

            _isProcessing = false;
            StateHasChanged();
        }

        /// <summary>
        /// Opens the fixed terms page through OpenUrl, which adds the platform and version query.
        /// </summary>
        private void TermsOfUse()
        {
            OpenUrl("https://vendor.example/app/legal/terms");
        }

        /// <summary>
        /// Opens the fixed privacy page through OpenUrl in the same way.
        /// </summary>
        private void PrivacyPolicy()
        {
            OpenUrl("https://vendor.example/app/legal/privacy");
        }

        /// <summary>
        /// Appends a query naming the platform and the application version to the given page
        /// address and opens it without waiting for the result.
        /// </summary>
        private void OpenUrl(string url)
        {
            string operatingSystem = BackendPlatformInfo.OsType.ToString();

            // On the Vulcan backend the platform name is replaced by "Vulcan" instead of the
            // operating-system enum name.
            if (BackendPlatformInfo.IsVulcan)
            {
                operatingSystem = "Vulcan";
            }

            string request = $"?platform={operatingSystem}&version={BackendPlatformInfo.ApplicationVersion}";

            _ = UrlOpener.OpenUrlAsync(url + request);
        }

        /// <summary>
        /// Injected services are set by the framework before the first render; all store, server
        /// and alert calls above go through them.
        /// </summary>
        [Inject] private VulcanInteractionManager InteractionManager { get; set; }
        [Inject] private IUrlOpener UrlOpener { get; set; }
        [Inject] private BrainProvider BrainProvider { get; set; }
        [Inject] private WelreLio.Client.IClientLogic ClientLogic { get; set; }
        [Inject] private IStoreService StoreService { get; set; }
        [Inject] private IUserManager UserManager { get; set; }
        [Inject] private VenusSession VenusSession { get; set; }
        [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
        [Inject] private WelreLio.Sys.ILocalizer Localizer { get; set; }
        [Inject] private VulcanClientInfo ClientInfo { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
    }
}
