// =============================================================================
// Venus/Venus/Controls/TreeNode.cs
// =============================================================================
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace Venus.Controls
{
    /// <summary>
    /// Holds one tree entry's identity, rendered content, expand settings and drag settings; it has
    /// only properties and constructors, so it enforces no rule between them.
    /// </summary>
    public class TreeNode
    {
        // Identification
        public object Id { get; set; }
        
        // Content
        public RenderFragment Content { get; set; }
        public bool CanExpand { get; set; }
        public float ChevronOpacity { get; set; } = 1f;
        public Func<Task<bool>> CanExpandAsync { get; set; }
        
        // Type flags
        public bool IsLabel  { get; set; } 
        public bool IsDraggable { get; set; }

        public string DragGroupId { get; set; }
        public string DragParentId { get; set; }

        public TreeNode()
        {
        }

        /// <summary>
        /// Sets a fixed CanExpand and leaves CanExpandAsync null; the other constructor does the
        /// reverse and leaves CanExpand false. Nothing stops both being set through the properties.
        /// </summary>
        public TreeNode(object id, RenderFragment content, bool canExpand = false)
        {
            Id = id;
            Content = content;
            CanExpand = canExpand;
        }

        public TreeNode(object id, RenderFragment content, Func<Task<bool>> canExpandAsync)
        {
            Id = id;
            Content = content;
            CanExpandAsync = canExpandAsync;
        }
    }
    /// <summary>
    /// Carries a reorder as string ids plus old and new indexes and OrderedIds, unlike TreeNode.Id,
    /// which is an object.
    /// </summary>
    public class TreeReorderEvent
    {
        public string           GroupId   { get; set; }
        public string           ParentId  { get; set; }
        public string           DraggedId { get; set; }
        public int              OldIndex  { get; set; }
        public int              NewIndex  { get; set; }
        public List<string>     OrderedIds { get; set; }
    }
}
