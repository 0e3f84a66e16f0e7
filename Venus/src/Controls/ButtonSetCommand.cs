/*
 * Describes one command in a button set: its label, description, icon name, display flags and an
 * optional Action to run, or a separator entry made by CreateSeparator.
 */
using System;
using Microsoft.AspNetCore.Components;

namespace Venus.Controls
{
    public class ButtonSetCommand
    {
        public ButtonSetCommand()
        {
        }

        /// <summary>
        /// Only label, description and icon must be given; every flag defaults to false and action
        /// to null.
        /// </summary>
        public ButtonSetCommand(string label, string description, string icon, bool isFeatured = false,
            bool isPrimary = false, bool showOnHover = false, bool hideFromMenu = false, Action action = null)
        {
            Label = label;
            Description = description;
            FAIcon = icon;
            IsFeatured = isFeatured;
            IsPrimary = isPrimary;
            ShowOnHover = showOnHover;
            HideFromMenu = hideFromMenu;
            Action = action;
        }

        public static ButtonSetCommand CreateSeparator()
        {
            // A separator sets only IsSeparator, so Label, FAIcon and Action stay null.
            return new() {IsSeparator = true};
        }

        public string Label { get; set; }
        public string Description { get; set; }
        public string FAIcon { get; set; }
        public bool IsFeatured { get; set; }
        public bool ShowOnHover { get; set; }
        public bool IsPrimary { get; set; }
        public bool HideFromMenu { get; set; }
        public Action Action { get; set; }
        public bool IsSeparator { get; set; }
    }   
}
