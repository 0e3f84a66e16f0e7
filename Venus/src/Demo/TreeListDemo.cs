/*
 * Demonstrates the TreeList control inside a Card: a row of buttons, the tree itself fed from an
 * in-memory folder hierarchy, checkboxes, radios and a text box for its options, and a status
 * line. The tree loads children on demand through GetNodesAsync, which looks up a parent id in
 * _mockData and wraps each child in a TreeNode whose content comes from CreateNodeContent. Buttons
 * act through the captured _treeList reference to open, close or list nodes, or change highlight
 * fields that reach the tree as parameters on the next render. Every action writes _statusMessage,
 * which appears below the options when non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls;

namespace Venus.Demo;

public class TreeListDemo : ComponentBase
{
	/// <summary>
	/// Assigned by the component reference capture during rendering, so it is null until the tree
	/// has been rendered once; every action that uses it checks for null first and does nothing
	/// otherwise.
	/// </summary>
	private TreeList? _treeList;
	private bool _allowMultiple = true;
	/// <summary>
	/// Off by default; the mock "code" folder lists "documents" again, so enabling this lets the
	/// tree reach Documents inside itself.
	/// </summary>
	private bool _allowCyclic = false;
	private TreeListHighlightStyle _highlightStyle = TreeListHighlightStyle.Outline;
	/// <summary>
	/// Empty string hides the status block entirely.
	/// </summary>
	private string _statusMessage = "";
	/// <summary>
	/// Passed to the tree as HighlightedNodeId; HighlightNode stores an id here and ClearHighlight
	/// resets it to null.
	/// </summary>
	private object? _highlightedNodeId;
	/// <summary>
	/// Holds whatever text the user typed, passed unchanged as HighlightColor; null until the input
	/// first changes.
	/// </summary>
	private string?	_highlightColor;

	/// <summary>
	/// Sequence numbers passed to the builder identify each position in this layout and must stay
	/// stable between renders so the renderer can diff old and new trees; a new element needs its
	/// own unused number.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<Card>(0);
		__builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) =>
		{
			__builder2.AddMarkupContent(2, "<div class=\"text-lg font-bold mb-4\">TreeList Demo</div>\n\n\t");
			__builder2.OpenElement(3, "div");
			__builder2.AddAttribute(4, "class", "flex gap-4 mb-4");
			__builder2.OpenComponent<CompactButton>(5);
			__builder2.AddComponentParameter(6, "Label", "Expand 'Documents'");
			__builder2.AddComponentParameter(7, "ShowLabel", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(8, "ShowOutline", BindConverter.FormatValue(value: true));
			// ExpandDocuments returns a Task, so the callback awaits it and the re-render after
			// the click happens only once OpenNode has finished and the status message is set.
			__builder2.AddComponentParameter(9, "OnClickCallback", EventCallback.Factory.Create(this, () => ExpandDocuments()));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(10, "\n\t\t");
			__builder2.OpenComponent<CompactButton>(11);
			__builder2.AddComponentParameter(12, "Label", "Collapse All");
			__builder2.AddComponentParameter(13, "ShowLabel", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(14, "ShowOutline", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(15, "OnClickCallback", EventCallback.Factory.Create(this, delegate ()
			{
				CollapseAll();
			}));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(16, "\n\t\t");
			__builder2.OpenComponent<CompactButton>(17);
			__builder2.AddComponentParameter(18, "Label", "Log Opened Nodes");
			__builder2.AddComponentParameter(19, "ShowLabel", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(20, "ShowOutline", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(21, "OnClickCallback", EventCallback.Factory.Create(this, delegate ()
			{
				LogOpenedNodes();
			}));
			__builder2.CloseComponent();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(22, "\n\n\t");
			__builder2.OpenElement(23, "div");
			__builder2.AddAttribute(24, "class", "flex gap-4 mb-4");
			__builder2.OpenComponent<CompactButton>(25);
			__builder2.AddComponentParameter(26, "Label", "Highlight 'Documents'");
			__builder2.AddComponentParameter(27, "ShowLabel", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(28, "ShowOutline", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(29, "OnClickCallback", EventCallback.Factory.Create(this, delegate ()
			{
				HighlightNode("documents");
			}));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(30, "\n\t\t");
			__builder2.OpenComponent<CompactButton>(31);
			__builder2.AddComponentParameter(32, "Label", "Highlight 'Work'");
			__builder2.AddComponentParameter(33, "ShowLabel", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(34, "ShowOutline", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(35, "OnClickCallback", EventCallback.Factory.Create(this, delegate ()
			{
				HighlightNode("work");
			}));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(36, "\n\t\t");
			__builder2.OpenComponent<CompactButton>(37);
			__builder2.AddComponentParameter(38, "Label", "Highlight 'Report.docx'");
			__builder2.AddComponentParameter(39, "ShowLabel", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(40, "ShowOutline", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(41, "OnClickCallback", EventCallback.Factory.Create(this, delegate ()
			{
				HighlightNode("report.docx");
			}));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(42, "\n\t\t");
			__builder2.OpenComponent<CompactButton>(43);
			__builder2.AddComponentParameter(44, "Label", "Clear Highlight");
			__builder2.AddComponentParameter(45, "ShowLabel", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(46, "ShowOutline", BindConverter.FormatValue(value: true));
			__builder2.AddComponentParameter(47, "OnClickCallback", EventCallback.Factory.Create(this, delegate ()
			{
				ClearHighlight();
			}));
			__builder2.CloseComponent();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(48, "\n\n\t");
			__builder2.OpenElement(49, "div");
			__builder2.AddAttribute(50, "class", "border border-vapp-border rounded p-4 bg-vapp-surface-2");
			__builder2.OpenComponent<TreeList>(51);
			// The cast picks the delegate type the GetNodes parameter expects from the method
			// group; the tree calls it each time it needs the children of a node.
			__builder2.AddComponentParameter(52, "GetNodes", (Func<object?, Task<List<TreeNode>>>)GetNodesAsync);
			__builder2.AddComponentParameter(53, "IndentRems", 1.5);
			__builder2.AddComponentParameter(54, "SpacingRems", 0.25);
			// These option and highlight values are sent again on every render, so a handler that
			// changes a field takes effect when this component re-renders after the event.
			__builder2.AddComponentParameter(55, "AllowMultipleOpenNodesPerLevel", BindConverter.FormatValue(_allowMultiple));
			__builder2.AddComponentParameter(56, "AllowCyclicNodes", BindConverter.FormatValue(_allowCyclic));
			__builder2.AddComponentParameter(57, "HighlightedNodeId", _highlightedNodeId);
			__builder2.AddComponentParameter(58, "HighlightStyle", _highlightStyle);
			__builder2.AddComponentParameter(59, "HighlightColor", _highlightColor);
			// Runs when the TreeList instance exists, giving the action methods a handle for
			// OpenNode, CloseNode and GetOpenedNodes.
			__builder2.AddComponentReferenceCapture(60, delegate (object __value)
			{
				_treeList = (TreeList)__value;
			});
			__builder2.CloseComponent();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(61, "\n\n\t");
			__builder2.OpenElement(62, "div");
			__builder2.AddAttribute(63, "class", "mt-4 flex flex-col gap-2");
			__builder2.OpenElement(64, "label");
			__builder2.AddAttribute(65, "class", "flex items-center gap-2 cursor-pointer");
			__builder2.OpenElement(66, "input");
			__builder2.AddAttribute(67, "type", "checkbox");
			__builder2.AddAttribute(68, "class", "cursor-pointer");
			__builder2.AddAttribute(69, "checked", BindConverter.FormatValue(_allowMultiple));
			// The binder converts the checkbox change into a bool and stores it;
			// SetUpdatesAttributeName tells the renderer this event updates "checked" so the DOM
			// state and field stay in step.
			__builder2.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, delegate (bool __value)
			{
				_allowMultiple = __value;
			}, _allowMultiple));
			__builder2.SetUpdatesAttributeName("checked");
			__builder2.CloseElement();
			__builder2.AddMarkupContent(71, "\n\t\t\t");
			__builder2.AddMarkupContent(72, "<span>Allow multiple open nodes per level</span>");
			__builder2.CloseElement();
			__builder2.AddMarkupContent(73, "\n\n\t\t");
			__builder2.OpenElement(74, "label");
			__builder2.AddAttribute(75, "class", "flex items-center gap-2 cursor-pointer");
			__builder2.OpenElement(76, "input");
			__builder2.AddAttribute(77, "type", "checkbox");
			__builder2.AddAttribute(78, "class", "cursor-pointer");
			__builder2.AddAttribute(79, "checked", BindConverter.FormatValue(_allowCyclic));
			__builder2.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, delegate (bool __value)
			{
				_allowCyclic = __value;
			}, _allowCyclic));
			__builder2.SetUpdatesAttributeName("checked");
			__builder2.CloseElement();
			__builder2.AddMarkupContent(81, "\n\t\t\t");
			__builder2.AddMarkupContent(82, "<span>Allow cyclic nodes (Code folder contains Documents to create a cycle)</span>");
			__builder2.CloseElement();
			__builder2.AddMarkupContent(83, "\n\n\t\t");
			__builder2.OpenElement(84, "div");
			__builder2.AddAttribute(85, "class", "flex items-center gap-4");
			__builder2.AddMarkupContent(86, "<span>Highlight Style:</span>\n\t\t\t");
			__builder2.OpenElement(87, "label");
			__builder2.AddAttribute(88, "class", "flex items-center gap-1 cursor-pointer");
			__builder2.OpenElement(89, "input");
			__builder2.AddAttribute(90, "type", "radio");
			__builder2.AddAttribute(91, "name", "highlightStyle");
			// Radios use a plain callback rather than a binder: each one assigns a fixed enum
			// value, and its checked state is recomputed from _highlightStyle on every render.
			__builder2.AddAttribute(92, "checked", _highlightStyle == TreeListHighlightStyle.None);
			__builder2.AddAttribute(93, "onchange", EventCallback.Factory.Create(this, delegate ()
			{
				_highlightStyle = TreeListHighlightStyle.None;
			}));
			__builder2.CloseElement();
			__builder2.AddMarkupContent(94, "\n\t\t\t\t");
			__builder2.AddMarkupContent(95, "<span>None</span>");
			__builder2.CloseElement();
			__builder2.AddMarkupContent(96, "\n\t\t\t");
			__builder2.OpenElement(97, "label");
			__builder2.AddAttribute(98, "class", "flex items-center gap-1 cursor-pointer");
			__builder2.OpenElement(99, "input");
			__builder2.AddAttribute(100, "type", "radio");
			__builder2.AddAttribute(101, "name", "highlightStyle");
			__builder2.AddAttribute(102, "checked", _highlightStyle == TreeListHighlightStyle.Outline);
			__builder2.AddAttribute(103, "onchange", EventCallback.Factory.Create(this, delegate ()
			{
				_highlightStyle = TreeListHighlightStyle.Outline;
			}));
			__builder2.CloseElement();
			__builder2.AddMarkupContent(104, "\n\t\t\t\t");
			__builder2.AddMarkupContent(105, "<span>Outline</span>");
			__builder2.CloseElement();
			__builder2.AddMarkupContent(106, "\n\t\t\t");
			__builder2.OpenElement(107, "label");
			__builder2.AddAttribute(108, "class", "flex items-center gap-1 cursor-pointer");
			__builder2.OpenElement(109, "input");
			__builder2.AddAttribute(110, "type", "radio");
			__builder2.AddAttribute(111, "name", "highlightStyle");
			__builder2.AddAttribute(112, "checked", _highlightStyle == TreeListHighlightStyle.Background);
			__builder2.AddAttribute(113, "onchange", EventCallback.Factory.Create(this, delegate ()
			{
				_highlightStyle = TreeListHighlightStyle.Background;
			}));
			__builder2.CloseElement();
			__builder2.AddMarkupContent(114, "\n\t\t\t\t");
			__builder2.AddMarkupContent(115, "<span>Background</span>");
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(116, "\n\n\t\t");
			__builder2.OpenElement(117, "div");
			__builder2.AddAttribute(118, "class", "flex items-center gap-2");
			__builder2.AddMarkupContent(119, "<span>Highlight Color:</span>\n\t\t\t");
			__builder2.OpenElement(120, "input");
			__builder2.AddAttribute(121, "type", "text");
			__builder2.AddAttribute(122, "placeholder", "e.g. rgba(255,0,0,0.3)");
			__builder2.AddAttribute(123, "class", "border border-vapp-border rounded px-2 py-1 bg-vapp-surface-1");
			__builder2.AddAttribute(124, "value", BindConverter.FormatValue(_highlightColor));
			// Bound to onchange, so the field updates when the text input commits its value, not
			// on each keystroke.
			__builder2.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, delegate (string __value)
			{
				_highlightColor = __value;
			}, _highlightColor));
			__builder2.SetUpdatesAttributeName("value");
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.CloseElement();
			// The status block is only emitted when there is something to report, e.g. after any
			// button click.
			if (!string.IsNullOrEmpty(_statusMessage))
			{
				__builder2.OpenElement(126, "div");
				__builder2.AddAttribute(127, "class", "mt-4 p-2 bg-vapp-surface-3 rounded text-sm");
				__builder2.AddContent(128, _statusMessage);
				__builder2.CloseElement();
			}
		}));
		__builder.CloseComponent();
	}

	#region Mock Data

	/// <summary>
	/// Maps a parent id to its children; only folders have entries, and every child marked IsFolder
	/// here has one, so CanExpand always matches whether children exist. "documents" appears both
	/// under root and under code, giving the cycle root → documents → work → project-a → code →
	/// documents. Static readonly, so all instances share one copy.
	/// </summary>
	private static readonly Dictionary<string, List<(string Id, string Name, bool IsFolder)>> _mockData = new()
	{
		["root"] = new()
		{
			("documents", "Documents", true),
			("pictures", "Pictures", true),
			("music", "Music", true),
			("readme", "README.txt", false)
		},
		["documents"] = new()
		{
			("work", "Work", true),
			("personal", "Personal", true),
			("report.docx", "Report.docx", false)
		},
		["work"] = new()
		{
			("project-a", "Project A", true),
			("project-b", "Project B", false),
			("notes.txt", "Notes.txt", false)
		},
		["project-a"] = new()
		{
			("specs.pdf", "Specs.pdf", false),
			("design.fig", "Design.fig", false),
			("code", "Code", true)
		},
		["code"] = new()
		{
			("main.cs", "Main.cs", false),
			("utils.cs", "Utils.cs", false),
			("documents", "Documents (cycle)", true)
		},
		["personal"] = new()
		{
			("taxes", "Taxes", false),
			("recipes.doc", "Recipes.doc", false)
		},
		["pictures"] = new()
		{
			("vacation", "Vacation", true),
			("family", "Family", false),
			("screenshot.png", "Screenshot.png", false)
		},
		["vacation"] = new()
		{
			("beach.jpg", "Beach.jpg", false),
			("mountain.jpg", "Mountain.jpg", false)
		},
		["music"] = new()
		{
			("rock", "Rock", false),
			("jazz", "Jazz", false),
			("playlist.m3u", "Playlist.m3u", false)
		}
	};

	/// <summary>
	/// Waits 300 ms to imitate a slow source, then maps a null parent id to "root". An id with no
	/// entry, such as a file id, yields an empty list. Example: parentId "work" returns three
	/// nodes, where only "project-a" has CanExpand true.
	/// </summary>
	private async Task<List<TreeNode>> GetNodesAsync(object? parentId)
	{
		await Task.Delay(300);

		var key = parentId?.ToString() ?? "root";
		if (!_mockData.TryGetValue(key, out var items))
			return new List<TreeNode>();

		// Each TreeNode's Id is the string id from the mock data, which is also the key used when
		// that node is later asked for its own children.
		return items.Select(item => new TreeNode
		{
			Id = item.Id,
			CanExpand = item.IsFolder,
			Content = CreateNodeContent(item.Name, item.IsFolder)
		}).ToList();
	}

	/// <summary>
	/// The returned fragment captures name and isFolder, choosing a folder or file icon class from
	/// isFolder and rendering the name as text.
	/// </summary>
	private RenderFragment CreateNodeContent(string name, bool isFolder)
	{
		return __builder2 =>
		{
			__builder2.OpenElement(129, "div");
			__builder2.AddAttribute(130, "class", "flex items-center gap-2 py-0.5 hover:bg-vapp-btn-hover px-2 rounded cursor-pointer");
			__builder2.OpenElement(131, "i");
			__builder2.AddAttribute(132, "class", (isFolder ? "fas fa-folder text-yellow-500" : "fas fa-file text-vapp-text-muted"));
			__builder2.CloseElement();
			__builder2.AddMarkupContent(133, "\n\t\t\t");
			__builder2.OpenElement(134, "span");
			__builder2.AddContent(135, name);
			__builder2.CloseElement();
			__builder2.CloseElement();
		};
	}

	#endregion

	#region Actions

	/// <summary>
	/// Builds a one-segment path from the top level to "documents" and awaits the tree opening it;
	/// the message is set only after OpenNode completes.
	/// </summary>
	private async Task ExpandDocuments()
	{
		if (_treeList is not null)
		{
			var path = new NodePath().Append("documents");
			await _treeList.OpenNode(path);
			_statusMessage = "Expanded 'Documents' folder";
		}
	}

	private void CollapseAll()
	{
		if (_treeList is not null)
		{
			// Snapshotting with ToList means the loop does not enumerate the tree's own collection
			// while CloseNode runs on each path.
			foreach (var path in _treeList.GetOpenedNodes().ToList())
			{
				_treeList.CloseNode(path);
			}
			_statusMessage = "Collapsed all nodes";
		}
	}

	private void LogOpenedNodes()
	{
		if (_treeList is not null)
		{
			var opened = _treeList.GetOpenedNodes();
			// Each path's Segments are joined with "/" and paths with ", "; with Documents and
			// Documents/Work open this gives "Opened paths: documents, documents/work". When
			// nothing is open the message is replaced just below.
			_statusMessage = "Opened paths: " + string.Join(", ", opened.Select(p => string.Join("/", p.Segments)));
			if (opened.Count == 0)
			{
				_statusMessage = "No nodes are currently opened";
			}
		}
	}

	/// <summary>
	/// Only stores the id; the tree sees it through the HighlightedNodeId parameter on the next
	/// render, and no check is made that the node is loaded or exists.
	/// </summary>
	private void HighlightNode(string nodeId)
	{
		_highlightedNodeId = nodeId;
		_statusMessage = $"Highlighted node: {nodeId}";
	}

	/// <summary>
	/// Setting the id to null and re-rendering passes null to the tree as HighlightedNodeId.
	/// </summary>
	private void ClearHighlight()
	{
		_highlightedNodeId = null;
		_statusMessage = "Highlight cleared";
	}

	#endregion
}
