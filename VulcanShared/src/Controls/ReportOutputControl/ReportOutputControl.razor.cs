// :set tabstop=4 : shiftwidth=4 : expandtab :

using Microsoft.AspNetCore.Components;
using System.Collections;
using System.Collections.Generic;

using Venus;
using Venus.Controls;
using VulcanShared.Controls;
using VulcanShared.Controls.ReportOutputControl.ReportField;
using VulcanShared.Model;
using Microsoft.JSInterop;
using WelreLio.Sys;

namespace VulcanShared.Controls.ReportOutputControl
{
	public partial class ReportOutputControl : ReportFieldControl
	{
		[Inject]
		protected ILocalizer loc { get; set; } = default!;
		
		/// <summary>
		/// The injection assigns this when the component is created; null! only quiets the nullable
		/// warning before that.
		/// </summary>
		[Inject]
		protected IJSRuntime jsRuntime { get; set; } = null!;
		
		/// <summary>
		/// Starts null, unlike the header list and field map, which start empty, so readers of the
		/// rows must handle null.
		/// </summary>
		protected ICollection<ReportFieldValue>? virtualRows = null;
		protected List<string> virtualHeaders = new();
		/// <summary>
		/// Maps a string key to its field descriptor and starts empty.
		/// </summary>
		protected Dictionary<string, FieldDescriptor> virtualizeFieldMap = new();
		
	}
}
