/*
 * Keeps an image previewer's view state and exposes it through a toolbar and a context menu built
 * from command objects. The state is the scale mode, the zoom percentage and the rotation. Each
 * command holds a back-reference to the previewer and calls one of its private mutators, which
 * update the fields and call StateHasChanged to request a re-render. Initialize resets the state
 * and builds both menus over one shared command dictionary, and a change of Url resets the state
 * again. Percentages stay within 25 to 500, and the last percentage used is remembered so that
 * double-click cycling can return to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;
using Venus.Controls.Menu;

namespace Venus.Controls
{
	public partial class ImagePreviewer : VenusComponentBase
	{
		#region Inner Classes
		
		/// <summary>
		/// Base for every menu command here: it stores the owning previewer plus a localization
		/// key, fallback title and icon name, and routes Execute to the subclass's OnExecute.
		/// </summary>
		private abstract class ImagePreviewerCommand : CommandBase
		{
			private readonly ImagePreviewer _previewer;
			private readonly string _localizationKey;
			private readonly string _fallbackTitle;
			private readonly string _icon;

			protected ImagePreviewerCommand(ImagePreviewer previewer, string localizationKey, string fallbackTitle, string icon)
				: base(null)
			{
				_previewer = previewer;
				_localizationKey = localizationKey;
				_fallbackTitle = fallbackTitle;
				_icon = icon;
			}

			protected ImagePreviewer Previewer => _previewer;
			protected ILocalizer Localizer => _previewer?.Localizer;

			/// <summary>
			/// An empty or whitespace key skips the localizer, which is how the percentage commands
			/// show plain text such as "50%". Otherwise a missing localizer or a null lookup result
			/// also falls back to the given title.
			/// </summary>
			public override string Title()
			{
				if (string.IsNullOrWhiteSpace(_localizationKey))
				{
					return _fallbackTitle;
				}

				return Localizer?[_localizationKey, 0] ?? _fallbackTitle;
			}

			public override string ToolTip() => Title();

			public override string FAIcon() => _icon;

			protected override void Execute() => OnExecute();

			protected abstract void OnExecute();
		}

		private class ScaleMenuCommand : ImagePreviewerCommand
		{
			/// <summary>
			/// The static constructor registers this type's id in Ids. C# runs a static constructor
			/// before any static member is used, so calling GetStaticId ensures the entry exists
			/// before GetId reads it. The other commands repeat this pattern with their own ids.
			/// </summary>
			static ScaleMenuCommand()
			{
				Ids[typeof(ScaleMenuCommand)] = "img.scale";
			}

			public static string GetStaticId() => GetId(typeof(ScaleMenuCommand));
			
			public ScaleMenuCommand(ImagePreviewer previewer)
				: base(previewer, "VenusImagePreviewer.ScaleLabel", "Scale", "magnifying-glass")
			{
			}

			protected override void OnExecute()
			{
			}
		}

		private class FitScaleCommand : ImagePreviewerCommand
		{
			static FitScaleCommand()
			{
				Ids[typeof(FitScaleCommand)] = "img.scale.fit";
			}

			public static string GetStaticId() => GetId(typeof(FitScaleCommand));
			
			public FitScaleCommand(ImagePreviewer previewer)
				: base(previewer, "VenusImagePreviewer.ScaleFit", "Fit", "arrows-left-right-to-line")
			{
			}

			/// <summary>
			/// Checked only while the previewer's mode field is Fit; a null previewer compares null
			/// to Fit and yields false.
			/// </summary>
			public override bool IsChecked() => Previewer?._scaleMode == ImageViewer.ImageViewerScaleMode.Fit;

			protected override void OnExecute() => Previewer?.SetScaleMode(ImageViewer.ImageViewerScaleMode.Fit);
		}

		private class CoverScaleCommand : ImagePreviewerCommand
		{
			static CoverScaleCommand()
			{
				Ids[typeof(CoverScaleCommand)] = "img.scale.cover";
			}

			public static string GetStaticId() => GetId(typeof(CoverScaleCommand));
			
			public CoverScaleCommand(ImagePreviewer previewer)
				: base(previewer, "VenusImagePreviewer.ScaleCover", "Cover", "arrows-left-right")
			{
			}

			public override bool IsChecked() => Previewer?._scaleMode == ImageViewer.ImageViewerScaleMode.Cover;

			protected override void OnExecute() => Previewer?.SetScaleMode(ImageViewer.ImageViewerScaleMode.Cover);
		}

		/// <summary>
		/// Shared base for the fixed-percentage entries: it passes an empty icon, and each subclass
		/// supplies only the percentage and its label.
		/// </summary>
		private abstract class PercentageScaleCommandBase : ImagePreviewerCommand
		{
			private readonly int _percentage;

			protected PercentageScaleCommandBase(ImagePreviewer previewer, int percentage, string localizationKey, string fallbackTitle)
				: base(previewer, localizationKey, fallbackTitle, string.Empty)
			{
				_percentage = percentage;
			}

			/// <summary>
			/// Both the mode and the exact value must match. After zooming to 125, none of the
			/// fixed entries shows as checked. In Fit or Cover none is checked either, even though
			/// _scalePercentage is 100 there.
			/// </summary>
			public override bool IsChecked()
				=> Previewer?._scaleMode == ImageViewer.ImageViewerScaleMode.Percentage && Previewer?._scalePercentage == _percentage;

			protected override void OnExecute() => Previewer?.SetPercentageScale(_percentage);
		}

		private class Scale50Command : PercentageScaleCommandBase
		{
			static Scale50Command()
			{
				Ids[typeof(Scale50Command)] = "img.scale.50";
			}

			public static string GetStaticId() => GetId(typeof(Scale50Command));
			
			public Scale50Command(ImagePreviewer previewer)
				: base(previewer, 50, string.Empty, "50%")
			{
			}
		}

		private class Scale100Command : PercentageScaleCommandBase
		{
			static Scale100Command()
			{
				Ids[typeof(Scale100Command)] = "img.scale.100";
			}

			public static string GetStaticId() => GetId(typeof(Scale100Command));
			
			public Scale100Command(ImagePreviewer previewer)
				: base(previewer, 100, string.Empty, "100%")
			{
			}
		}

		private class Scale150Command : PercentageScaleCommandBase
		{
			static Scale150Command()
			{
				Ids[typeof(Scale150Command)] = "img.scale.150";
			}

			public static string GetStaticId() => GetId(typeof(Scale150Command));
			
			public Scale150Command(ImagePreviewer previewer)
				: base(previewer, 150, string.Empty, "150%")
			{
			}
		}

		private class Scale200Command : PercentageScaleCommandBase
		{
			static Scale200Command()
			{
				Ids[typeof(Scale200Command)] = "img.scale.200";
			}

			public static string GetStaticId() => GetId(typeof(Scale200Command));
			
			public Scale200Command(ImagePreviewer previewer)
				: base(previewer, 200, string.Empty, "200%")
			{
			}
		}

		private class Scale300Command : PercentageScaleCommandBase
		{
			static Scale300Command()
			{
				Ids[typeof(Scale300Command)] = "img.scale.300";
			}

			public static string GetStaticId() => GetId(typeof(Scale300Command));
			
			public Scale300Command(ImagePreviewer previewer)
				: base(previewer, 300, string.Empty, "300%")
			{
			}
		}

		private class Scale400Command : PercentageScaleCommandBase
		{
			static Scale400Command()
			{
				Ids[typeof(Scale400Command)] = "img.scale.400";
			}

			public static string GetStaticId() => GetId(typeof(Scale400Command));
			
			public Scale400Command(ImagePreviewer previewer)
				: base(previewer, 400, string.Empty, "400%")
			{
			}
		}

		private class Scale500Command : PercentageScaleCommandBase
		{
			static Scale500Command()
			{
				Ids[typeof(Scale500Command)] = "img.scale.500";
			}

			public static string GetStaticId() => GetId(typeof(Scale500Command));
			
			public Scale500Command(ImagePreviewer previewer)
				: base(previewer, 500, string.Empty, "500%")
			{
			}
		}

		private class ZoomInCommand : ImagePreviewerCommand
		{
			static ZoomInCommand()
			{
				Ids[typeof(ZoomInCommand)] = "img.zoom.in";
			}

			public static string GetStaticId() => GetId(typeof(ZoomInCommand));
			
			public ZoomInCommand(ImagePreviewer previewer)
				: base(previewer, "VenusImagePreviewer.ZoomIn", "Zoom In", "magnifying-glass-plus")
			{
			}

			/// <summary>
			/// In Fit or Cover this is always true, because Zoom then jumps to 100% rather than
			/// stepping.
			/// </summary>
			public override bool CanExecute() => Previewer?.CanZoomIn() ?? false;

			protected override void OnExecute() => Previewer?.Zoom(true);
		}

		private class ZoomOutCommand : ImagePreviewerCommand
		{
			static ZoomOutCommand()
			{
				Ids[typeof(ZoomOutCommand)] = "img.zoom.out";
			}

			public static string GetStaticId() => GetId(typeof(ZoomOutCommand));
			
			public ZoomOutCommand(ImagePreviewer previewer)
				: base(previewer, "VenusImagePreviewer.ZoomOut", "Zoom Out", "magnifying-glass-minus")
			{
			}

			public override bool CanExecute() => Previewer?.CanZoomOut() ?? false;

			protected override void OnExecute() => Previewer?.Zoom(false);
		}

		private class RotateLeftCommand : ImagePreviewerCommand
		{
			static RotateLeftCommand()
			{
				Ids[typeof(RotateLeftCommand)] = "img.rotate.left";
			}

			public static string GetStaticId() => GetId(typeof(RotateLeftCommand));
			
			public RotateLeftCommand(ImagePreviewer previewer)
				: base(previewer, "VenusImagePreviewer.RotateLeft", "Rotate Left", "arrow-rotate-left")
			{
			}

			/// <summary>
			/// Degrees are negative for left turns; RotateBy only adds, so the total is not wrapped
			/// into 0 to 359.
			/// </summary>
			protected override void OnExecute() => Previewer?.RotateBy(-90);
		}

		private class RotateRightCommand : ImagePreviewerCommand
		{
			static RotateRightCommand()
			{
				Ids[typeof(RotateRightCommand)] = "img.rotate.right";
			}

			public static string GetStaticId() => GetId(typeof(RotateRightCommand));
			
			public RotateRightCommand(ImagePreviewer previewer)
				: base(previewer, "VenusImagePreviewer.RotateRight", "Rotate Right", "arrow-rotate-right")
			{
			}

			protected override void OnExecute() => Previewer?.RotateBy(90);
		}
		#endregion

		[Parameter] public string Url { get; set; }
		[Parameter] public string Alt { get; set; }
		[Inject] private ILocalizer Localizer { get; set; }
		[Parameter] public ImageViewer.ImageViewerScaleMode InitialScaleMode { get; set; }
		/// <summary>
		/// Used only when InitialScaleMode is Percentage, and clamped to 25 to 500 when the state
		/// is reset.
		/// </summary>
		[Parameter] public int InitialScalePercentage { get; set; } = 100;
		/// <summary>
		/// Negative values are raised to 0 in ResetImageState.
		/// </summary>
		[Parameter] public int TransitionDurationMs { get; set; } = 200;
		[Parameter] public string ViewerClass { get; set; } = "w-full h-full";
		[Parameter] public string ViewerStyle { get; set; } = null;
		[Parameter] public string ImageClass { get; set; } = "";
		[Parameter] public string ImageStyle { get; set; } = null;
		[Parameter] public bool UseSmallButtons { get; set; } = false;

		/// <summary>
		/// Component references that may still be null, so every call on them uses the
		/// null-conditional operator.
		/// </summary>
		private Menu.MenuToolbar _menuToolbar;
		private ContextPopover _imageContextPopover;

		private MenuData _toolbarMenuData;
		private MenuData _contextMenuData;
		
		private ImageViewer.ImageViewerScaleMode _scaleMode;
		/// <summary>
		/// Meaningful only in Percentage mode; it is set to 100 whenever Fit or Cover is chosen.
		/// </summary>
		private int _scalePercentage = 100;
		private int _rotationDegrees;
		private int _transitionDurationMs = 200;

		private string _currentUrl;

		private const int MinScalePercentage = 25;
		private const int MaxScalePercentage = 500;

		/// <summary>
		/// Last percentage in effect, kept across Fit and Cover so cycling can return to it. It is
		/// null until a percentage has been used since the last reset.
		/// </summary>
		private int? _lastPercentageScale;

		/// <summary>
		/// Id of the toolbar slot that shows the current zoom as text; GetCustomRenderFragment
		/// matches on it, and no command is registered under it.
		/// </summary>
		private const string ZoomStatusMenuItemId = "CustomRenderFragment.ImagePercent";

		protected override void Initialize()
		{
			ResetImageState();
			InitializeMenus();
		}

		/// <summary>
		/// State is reset only when Url differs from the last seen value, so a new image starts
		/// from the initial mode, initial percentage and zero rotation. Other parameter updates
		/// keep the user's zoom and rotation. Changing InitialScaleMode alone therefore has no
		/// effect until the next Url change.
		/// </summary>
		protected override void OnParametersSet()
		{
			if (Url != _currentUrl)
			{
				_currentUrl = Url;
				ResetImageState();
			}
		}

		/// <summary>
		/// Restores state from the Initial parameters. For example, Percentage with
		/// InitialScalePercentage 800 gives 500%. Any other mode gives 100 with no remembered
		/// percentage.
		/// </summary>
		private void ResetImageState()
		{
			_scaleMode = InitialScaleMode;
			_scalePercentage = ComputeInitialPercentage(InitialScaleMode, InitialScalePercentage);
			_lastPercentageScale = _scaleMode == ImageViewer.ImageViewerScaleMode.Percentage ? _scalePercentage : null;
			_rotationDegrees = 0;
			_transitionDurationMs = Math.Max(0, TransitionDurationMs);
		}

		private void HandleImageDoubleClick(MouseEventArgs e)
		{
			CycleScaleMode();
		}

		/// <summary>
		/// Double-click order is Fit, then Cover, then Percentage, then back to Fit; any unlisted
		/// mode also goes to Fit.
		/// </summary>
		private void CycleScaleMode()
		{
			switch (_scaleMode)
			{
				case ImageViewer.ImageViewerScaleMode.Fit:
					SetScaleMode(ImageViewer.ImageViewerScaleMode.Cover);
					break;
				case ImageViewer.ImageViewerScaleMode.Cover:
					// Returns to the percentage in use before Fit or Cover was chosen, or 100% if
					// none has been used since the reset.
					var lastPercentage = _lastPercentageScale ?? 100;
					SetPercentageScale(lastPercentage);
					break;
				case ImageViewer.ImageViewerScaleMode.Percentage:
				default:
					SetScaleMode(ImageViewer.ImageViewerScaleMode.Fit);
					break;
			}
		}

		/// <summary>
		/// Both menus share one dictionary, so each command instance, with its checked and enabled
		/// state, is the same object in either menu. The menus refer to commands by the ids
		/// registered in the static constructors.
		/// </summary>
		private void InitializeMenus()
		{
			var commands = new Dictionary<string, CommandBase>
			{
				{ ScaleMenuCommand.GetStaticId(), new ScaleMenuCommand(this) },
				{ FitScaleCommand.GetStaticId(), new FitScaleCommand(this) },
				{ CoverScaleCommand.GetStaticId(), new CoverScaleCommand(this) },
				{ Scale50Command.GetStaticId(), new Scale50Command(this) },
				{ Scale100Command.GetStaticId(), new Scale100Command(this) },
				{ Scale150Command.GetStaticId(), new Scale150Command(this) },
				{ Scale200Command.GetStaticId(), new Scale200Command(this) },
				{ Scale300Command.GetStaticId(), new Scale300Command(this) },
				{ Scale400Command.GetStaticId(), new Scale400Command(this) },
				{ Scale500Command.GetStaticId(), new Scale500Command(this) },
				{ ZoomInCommand.GetStaticId(), new ZoomInCommand(this) },
				{ ZoomOutCommand.GetStaticId(), new ZoomOutCommand(this) },
				{ RotateLeftCommand.GetStaticId(), new RotateLeftCommand(this) },
				{ RotateRightCommand.GetStaticId(), new RotateRightCommand(this) }
			};

			_toolbarMenuData = new MenuData
			{
				MenuItems = BuildToolbarMenuItems(),
				Commands = commands
			};

			_contextMenuData = new MenuData
			{
				MenuItems = BuildContextMenuItems(),
				Commands = commands
			};
		}

		private List<MenuItemDefinition> BuildToolbarMenuItems()
		{
			return new List<MenuItemDefinition>
			{
				new MenuItemDefinition { Id = FitScaleCommand.GetStaticId() },
				new MenuItemDefinition { Id = CoverScaleCommand.GetStaticId() },
				new MenuItemDefinition { Id = "-----" },
				new MenuItemDefinition { Id = ZoomOutCommand.GetStaticId() },
				new MenuItemDefinition { Id = ZoomStatusMenuItemId },
				new MenuItemDefinition { Id = ZoomInCommand.GetStaticId() },
				new MenuItemDefinition { Id = "-----" },
				new MenuItemDefinition { Id = RotateLeftCommand.GetStaticId() },
				new MenuItemDefinition { Id = RotateRightCommand.GetStaticId() }
			};
		}

		private List<MenuItemDefinition> BuildContextMenuItems()
		{
			return new List<MenuItemDefinition>
			{
				new MenuItemDefinition { Id = FitScaleCommand.GetStaticId() },
				new MenuItemDefinition { Id = CoverScaleCommand.GetStaticId() },
				new MenuItemDefinition { Id = "-----" },
				new MenuItemDefinition { Id = Scale50Command.GetStaticId() },
				new MenuItemDefinition { Id = Scale100Command.GetStaticId() },
				new MenuItemDefinition { Id = Scale150Command.GetStaticId() },
				new MenuItemDefinition { Id = Scale200Command.GetStaticId() },
				new MenuItemDefinition { Id = Scale300Command.GetStaticId() },
				new MenuItemDefinition { Id = Scale400Command.GetStaticId() },
				new MenuItemDefinition { Id = Scale500Command.GetStaticId() },
				new MenuItemDefinition { Id = "-----" },
				new MenuItemDefinition { Id = RotateLeftCommand.GetStaticId() },
				new MenuItemDefinition { Id = RotateRightCommand.GetStaticId() }
			};
		}

		/// <summary>
		/// The clicked command's id is not used; this only closes the toolbar menus and the context
		/// popover after a choice.
		/// </summary>
		private Task OnMenuItemClickedAsync(string commandId)
		{
			_menuToolbar?.HideMenus();
			_imageContextPopover?.HidePopover();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Only the zoom-status id gets content. Any other id, or an empty status text, yields a
		/// fragment that renders nothing.
		/// </summary>
		private RenderFragment GetCustomRenderFragment(string id)
		{
			if (id == ZoomStatusMenuItemId)
			{
				var text = GetZoomDisplayText();
				if (!string.IsNullOrWhiteSpace(text))
				{
					// The text is captured when the fragment is built, so it shows the state as of
					// that render. Sequence numbers run 0, 1, 2 in a fixed order for the render
					// tree builder.
					return builder =>
					{
						var seq = 0;
						builder.OpenElement(seq++, "div");
						builder.AddAttribute(seq++, "class", "min-w-[52px] h-full px-2 flex items-center justify-center rounded bg-transparent text-vapp-text-primary text-sm select-none");
						builder.AddContent(seq++, text);
						builder.CloseElement();
					};
				}
			}

			return builder => { };
		}

		/// <summary>
		/// Fit and Cover show their localized names, falling back to English when the localizer is
		/// missing or returns null. Percentage shows the value with the invariant culture, so 125
		/// gives "125%".
		/// </summary>
		private string GetZoomDisplayText()
		{
			switch (_scaleMode)
			{
				case ImageViewer.ImageViewerScaleMode.Fit:
					return Localizer?["VenusImagePreviewer.ScaleFit", 0] ?? "Fit";
				case ImageViewer.ImageViewerScaleMode.Cover:
					return Localizer?["VenusImagePreviewer.ScaleCover", 0] ?? "Cover";
				case ImageViewer.ImageViewerScaleMode.Percentage:
					return _scalePercentage.ToString(CultureInfo.InvariantCulture) + "%";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Outside Percentage mode, either direction jumps to 100% rather than stepping. Inside it,
		/// an unchanged result returns without a re-render, for example zooming in at 500.
		/// </summary>
		private void Zoom(bool increase)
		{
			if (_scaleMode != ImageViewer.ImageViewerScaleMode.Percentage)
			{
				SetPercentageScale(100);
				return;
			}

			var next = CalculateNextScale(_scalePercentage, increase);
			if (next == _scalePercentage)
			{
				return;
			}

			SetPercentageScale(next);
		}

		/// <summary>
		/// Steps grow with the scale: 25 below 150, 50 from 150 up to 300, and 100 above that.
		/// Zooming in from 100 gives 125, from 150 gives 200, and from 450 gives 500 after the cap.
		/// </summary>
		private int CalculateNextScale(int current, bool increase)
		{
			if (increase)
			{
				if (current < 150)
				{
					return Math.Min(current + 25, MaxScalePercentage);
				}

				if (current < 300)
				{
					return Math.Min(current + 50, MaxScalePercentage);
				}

				if (current < MaxScalePercentage)
				{
					return Math.Min(current + 100, MaxScalePercentage);
				}

				return MaxScalePercentage;
			}

			// Zooming out mirrors the bands with strict greater-than, so the steps meet at the
			// band edges. For example, 400 gives 300, 200 gives 150, 150 gives 125, and 40 gives
			// 25 after the floor.
			if (current > 300)
			{
				return Math.Max(current - 100, MinScalePercentage);
			}

			if (current > 150)
			{
				return Math.Max(current - 50, MinScalePercentage);
			}

			if (current > MinScalePercentage)
			{
				return Math.Max(current - 25, MinScalePercentage);
			}

			return MinScalePercentage;
		}

		/// <summary>
		/// Fit and Cover always allow both zoom directions, because Zoom then switches to 100%.
		/// </summary>
		private bool CanZoomIn()
		{
			return _scaleMode != ImageViewer.ImageViewerScaleMode.Percentage || _scalePercentage < MaxScalePercentage;
		}

		private bool CanZoomOut()
		{
			return _scaleMode != ImageViewer.ImageViewerScaleMode.Percentage || _scalePercentage > MinScalePercentage;
		}

		/// <summary>
		/// Leaving Percentage first saves the current value to _lastPercentageScale. This must
		/// happen before _scaleMode changes, since the check reads the old mode.
		/// </summary>
		private void SetScaleMode(ImageViewer.ImageViewerScaleMode mode)
		{
			if (_scaleMode == ImageViewer.ImageViewerScaleMode.Percentage && mode != ImageViewer.ImageViewerScaleMode.Percentage)
			{
				_lastPercentageScale = _scalePercentage;
			}

			_scaleMode = mode;

			if (mode != ImageViewer.ImageViewerScaleMode.Percentage)
			{
				// Fit and Cover store 100 here; the earlier zoom survives only in
				// _lastPercentageScale.
				_scalePercentage = ComputeInitialPercentage(mode, 100);
			}
			else if (!_lastPercentageScale.HasValue)
			{
				// Choosing Percentage through this method keeps the current percentage and seeds
				// the memory only when it is empty.
				_lastPercentageScale = _scalePercentage;
			}

			StateHasChanged();
		}

		/// <summary>
		/// Non-percentage modes ignore the request and give 100; Percentage clamps it, so 10 gives
		/// 25.
		/// </summary>
		private static int ComputeInitialPercentage(ImageViewer.ImageViewerScaleMode mode, int requestedPercentage)
		{
			if (mode != ImageViewer.ImageViewerScaleMode.Percentage)
			{
				return 100;
			}

			return Math.Clamp(requestedPercentage, MinScalePercentage, MaxScalePercentage);
		}

		/// <summary>
		/// Used by zooming, the fixed-percentage commands and cycling. It clamps the value,
		/// switches to Percentage and records the value as the last percentage, so Fit or Cover
		/// followed by a double-click comes back here.
		/// </summary>
		private void SetPercentageScale(int percentage)
		{
			_scaleMode = ImageViewer.ImageViewerScaleMode.Percentage;
			_scalePercentage = Math.Clamp(percentage, MinScalePercentage, MaxScalePercentage);
			_lastPercentageScale = _scalePercentage;
			StateHasChanged();
		}

		/// <summary>
		/// Rotation changes only through the rotate commands and is kept until the next reset;
		/// three left turns give -270.
		/// </summary>
		private void RotateBy(int degrees)
		{
			_rotationDegrees += degrees;
			StateHasChanged();
		}
	}
}
