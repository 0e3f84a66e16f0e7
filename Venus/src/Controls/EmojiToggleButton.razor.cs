/*
 * Renders a toggle button for one emoji whose checked state is kept by the parent, read through
 * GetValue and written through SetValue, both keyed by EmojiString.
 */
using Microsoft.AspNetCore.Components;
using System;
using WelreLio.UI;
using Venus.Helpers;


namespace Venus.Controls
{
    public partial class EmojiToggleButton : ComponentBase
    {
        [Parameter()]
        public Func<string, bool> GetValue { get; set; }
        [Parameter()]
        public Action<string, bool> SetValue { get; set; }
        [Parameter()]
        public string Class { get; set; } = "";

        [Parameter()]
        public string EmojiString { get; set; } = "🔖";

        private bool _isChecked;

        private void Toggle()
        {
            // Writes back the negation of the parent's current value for this emoji.
            SetValue(EmojiString, !GetValue(EmojiString));
        }

        /// <summary>
        /// A checked emoji uses the color image folder and an unchecked one the black folder, with
        /// the file named by EncodedString.
        /// </summary>
        private string Url => $"{(GetValue(EmojiString).Then("https://openmoji.org/data/color/svg/", "https://openmoji.org/data/black/svg/"))}{EncodedString(EmojiString)}.svg";

        /// <summary>
        /// Only the black image gets the dark-mode class that turns it white.
        /// </summary>
        private string InvertBlackToWhite => GetValue(EmojiString).Then("", "dark:svg-black-to-white");

        private string EncodedString(string emojiString)
        {
            // Any emoji not listed falls back to 25A1, so an unknown emoji still yields a URL.
            return emojiString switch
            {
                "❤️" => "2764",
                "⭐️" => "2B50",
                "☀️" => "2600",
                "👍" => "1F44D",
                "🔖" => "1F516",
                "😀" => "1F600",
                "💩" => "1F4A9",
                "📌" => "1F4CC",
                "🚫" => "1F6AB",
                _ => "25A1"
            };
        }
    }
}
