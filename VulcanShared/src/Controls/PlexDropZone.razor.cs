/*
 * Renders a drop target for one named zone and reports each drop to the parent through OnDropped,
 * either as text handed over from JavaScript or as files picked up by an invisible, full-size
 * InputFile. After the first render the component passes a DotNetObjectReference, the zone name
 * and the input's element id to the JavaScript helper's initDropZone, which lets that script call
 * HandleDrop. HandleDrop keeps any non-empty file-path JSON in _filePathsJson, and the next
 * OnFilesSelected sends it with the files and then resets it to "[]". For the paths to travel with
 * those files, the JavaScript call must come before the input's change event. Drag enter, leave
 * and drop only show or hide the hover overlay through JavaScript.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using WelreLio.Core;
using WelreLio.Sys;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Controls
{
    public partial class PlexDropZone : ComponentBase, IDisposable
    {
        /// <summary>
        /// Zone name used in the CSS classes, data-zone, the input id and the overlay text, and it
        /// picks the arrow icon; the empty default gives empty overlay text.
        /// </summary>
        [Parameter]
        public string Zone { get; set; } = "";

        // The callback parameter that will be used to handle the event results
        [Parameter]
        public EventCallback<DropEventData> OnDropped { get; set; }

        [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;
        [Inject] private VulcanClientInfo ClientInfo { get; set; } = default!;
        [Inject] private ILocalizer Localizer { get; set; } = default!;
        [Inject] private VulcanJS VulcanJS { get; set; } = default!;

        // Used to communicate back to handle the drop event.
        private string _filePathsJson = "[]";

        #region RAZOR CODE
        /// <summary>
        /// Set by the reference capture below and stays null whenever the input is not rendered.
        /// </summary>
        private InputFile _inputFile;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The JavaScript helper adds the hovered class to make the overlay visible, and a
            // thought-drag class on the zone div swaps the create text for the change text.
            __builder.AddMarkupContent(0, "<style>\n    /* Show different text depending on whether we\'re dragging a thought vs files */\n    .zone-div .text-create { display: block; }\n    .zone-div .text-change { display: none; }\n    .zone-div.thought-drag .text-create { display: none; }\n    .zone-div.thought-drag .text-change { display: block; }\n\n    /* Feedback visibility controlled by JavaScript-added \'hovered\' class */\n    .zone-div .zone-overlay { opacity: 0; }\n    .zone-div.hovered .zone-overlay { opacity: 100%; }\n</style>\n\n");
            __builder.OpenElement(1, "div");
            // For a Zone of "parent" this gives the class zone-parent; together with data-zone it
            // lets the script find this zone's element.
            __builder.AddAttribute(2, "class", "zone-div zone-" + Zone + " absolute z-0 group drop-zone-enabled");
            __builder.AddAttribute(3, "data-zone", Zone);
            __builder.AddAttribute(4, "style", "pointer-events: auto;");
            // When IsDeku is true no file input exists and OnFilesSelected cannot fire, so
            // OnDropped is raised only for text through HandleDrop.
            if (!BackendPlatformInfo.IsDeku)
            {
                __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(5);
                // This id must equal InputFileId as passed to initDropZone.
                __builder.AddComponentParameter(6, "id", (object)InputFileId);
                __builder.AddComponentParameter(7, "OnChange", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<InputFileChangeEventArgs>>(EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilesSelected)));
                __builder.AddComponentParameter(8, "ondragenter", (object)EventCallback.Factory.Create<DragEventArgs>(this, OnDragEnter));
                __builder.AddComponentParameter(9, "ondragover", (object)EventCallback.Factory.Create<DragEventArgs>(this, OnDragOver));
                __builder.AddComponentParameter(10, "ondragleave", (object)EventCallback.Factory.Create<DragEventArgs>(this, OnDragLeave));
                __builder.AddComponentParameter(11, "ondrop", (object)EventCallback.Factory.Create<DragEventArgs>(this, OnDrop));
                // Prevents the default click action so that clicking the zone does not open the
                // file picker; files arrive by dragging onto the input.
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder, 12, "onclick", true);
                __builder.AddComponentParameter(13, "multiple", (object)true);
                __builder.AddComponentParameter(14, "title", (object)"");
                // The input covers the whole zone at zero opacity, so drags over the zone land on
                // it.
                __builder.AddComponentParameter(15, "class", (object)"absolute inset-0 w-full h-full opacity-0 ");
                __builder.AddComponentReferenceCapture(16, (object __value) => {
_inputFile = (InputFile)__value;
                }
                );
                __builder.CloseComponent();
            }

            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "zone-overlay absolute inset-0 m-4 bg-[#0000003d] content-center outline-dashed outline-2 outline-vapp-accent-primary transition-all ease-out duration-300 rounded-lg pointer-events-none");
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "text-center text-vapp-accent-primary ");
            __builder.OpenElement(21, "i");
            __builder.AddAttribute(22, "class", "fa-solid " + ArrowFAIcon);
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\n            ");
            __builder.OpenElement(24, "p");
            __builder.AddAttribute(25, "class", "text-sm mt-2 text-create");
            __builder.AddContent(26, ZoneHoverText);
            __builder.CloseElement();
            __builder.AddMarkupContent(27, "\n            ");
            __builder.OpenElement(28, "p");
            __builder.AddAttribute(29, "class", "text-sm mt-2 text-change");
            __builder.AddContent(30, ZoneChangeText);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
        #endregion

        /// <summary>
        /// For example, a Zone of "child" gives "plex-child-zone-input-file".
        /// </summary>
        private string InputFileId => "plex-" + Zone + "-zone-input-file";


        /// <summary>
        /// Text shown for a normal drag. An empty Zone is returned as is, before Zone[0] is read.
        /// "active" gets the attach text. Any other zone is capitalised in the current culture and
        /// formatted into the create text, so "child" becomes "Child".
        /// </summary>
        private string ZoneHoverText
        {
            get
            {
                if (string.IsNullOrEmpty(Zone))
                {
                    return Zone;
                }

                // For active zone, don't add "Create"
                if (string.Equals(Zone, "active", StringComparison.Ordinal))
                {
                    return Localizer["PlexDropZone.AttachToActiveThought"];
                }

                // For parent/child/etc zones, add "Create" prefix
                var zoneName = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToUpper(Zone[0]) + Zone[1..];
                return Localizer.Format("PlexDropZone.CreateThought", zoneName);
            }

        }

        /// <summary>
        /// Follows the same rules as ZoneHoverText but fills the change text, which is shown while
        /// the zone div has thought-drag.
        /// </summary>
        private string ZoneChangeText
        {
            get
            {
                if (string.IsNullOrEmpty(Zone))
                {
                    return Zone;
                }

                // For active zone, don't add "Change to"
                if (string.Equals(Zone, "active", StringComparison.Ordinal))
                {
                    return Localizer["PlexDropZone.AttachToActiveThought"];
                }

                // For parent/child/etc zones, add "Change to" prefix
                var zoneName = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToUpper(Zone[0]) + Zone[1..];
                return Localizer.Format("PlexDropZone.ChangeTo", zoneName);
            }

        }

        /// <summary>
        /// Both "active" and any unlisted zone get fa-plus.
        /// </summary>
        private string ArrowFAIcon
        {
            get
            {
                switch (Zone)
                {
                    case "active":
                        return "fa-plus";
                    case "parent":
                        return "fa-up-long";
                    case "child":
                        return "fa-down-long";
                    case "jump":
                        return "fa-left-long";
                    case "sibling":
                        return "fa-right-long";
                    default:
                        return "fa-plus";
                }
            }
        }

        /// <summary>
        /// Asks the JavaScript helper to show this zone's hover overlay.
        /// </summary>
        private async void OnDragEnter(DragEventArgs a)
        {
            await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("showPlexZoneFeedback", Zone);
        }

        private async void OnDragLeave(DragEventArgs a)
        {
            await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("hidePlexZoneFeedback", Zone);
        }

        private void OnDragOver(DragEventArgs a)
        {
        }

        /// <summary>
        /// Only hides the overlay; the dropped data comes in through HandleDrop and
        /// OnFilesSelected.
        /// </summary>
        private async void OnDrop(DragEventArgs a)
        {
            await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("hidePlexZoneFeedback", Zone);
        }

        // The JS function will get this DotNetObjectReference to this component instance,
        //then use that reference to invoke annotated C# methods as required.
        private DotNetObjectReference<PlexDropZone>? _objRef;

        // A flag to catch page/component disposal and avoid any errors when modified
        private bool _isDisposed = false;

        /// <summary>
        /// Does nothing after Dispose. The reference is created and initDropZone is called only on
        /// the first render, so the script setup runs once per instance.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (_isDisposed)
            {
                return;
            }

            if (firstRender)
            {
                _objRef = DotNetObjectReference.Create(this);
                await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("initDropZone", _objRef, Zone, InputFileId);
            }
        }

        // This method will handle the dropped string and new file paths
        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public async Task HandleDrop(string zone, string textData, bool hasFiles, string filePathsJson)
        {
            // Empty or "[]" path lists are ignored so they do not overwrite paths stored earlier
            // that are still waiting for the input's change event.
            if (!string.IsNullOrEmpty(filePathsJson) && filePathsJson != "[]")
            {
                _filePathsJson = filePathsJson;
            }

            // Only non-blank text raises OnDropped here, with no files, "[]" paths and the zone
            // given by the script; files are reported by OnFilesSelected.
            if (!string.IsNullOrWhiteSpace(textData))
            {
                await OnDropped.InvokeAsync(new DropEventData
                {
                    Files = [],
                    TextData = textData,
                    FilePathsJson = "[]",
                    Zone = zone
                });
            }
        }

        // Normal processes: InputFile triggers this method
        private async Task OnFilesSelected(InputFileChangeEventArgs e)
        {
            // With more than 10000 files, an error notification is shown for 3000 ms and nothing
            // is reported; _filePathsJson stays as it was.
            if (e.FileCount > 10000)
            {
                var notification = new VenusNotification(NotificationType.Error)
                {
                    Title = Localizer["PlexDropZone.TooManyFilesTitle"],
                    Description = Localizer.Format("PlexDropZone.TooManyFilesDesc",
                        e.FileCount.ToString("N0"),
                        10000.ToString("N0"))
                };
                await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
                return;
            }

            // The limit equals the check above; GetMultipleFiles throws when the count exceeds its
            // maximum, and the check keeps that from happening.
            var files = e.GetMultipleFiles(10000);

            // Invoke the C#-side callback (if set).
            await OnDropped.InvokeAsync(new DropEventData
            {
                Files = files,
                TextData = "",
                FilePathsJson = _filePathsJson,
                Zone = Zone
            });

            // Reset so a subsequent empty InputFile drop uses empty JSON.
            _filePathsJson = "[]";
        }

        /// <summary>
        /// The flag stops a later OnAfterRenderAsync from running, and disposing the reference ends
        /// the script's access to this instance.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
            _objRef?.Dispose();
        }

    }
}
