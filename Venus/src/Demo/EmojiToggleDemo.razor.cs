/*
 * Tracks which emoji strings are toggled on, with one set serving as the only state for both
 * reading and writing.
 */
namespace Venus.Demo;

public partial class EmojiToggleDemo
{
	private HashSet<string> _checkedEmojis = new();

	private void setCheckedStateForEmoji(string emojiString, bool value)
	{
		// The set changes only when the requested value differs from its current membership.
		if (_checkedEmojis.Contains(emojiString) &&
		    !value)
		{
			_checkedEmojis.Remove(emojiString);
		}
		else if (!_checkedEmojis.Contains(emojiString) &&
		         value)
		{
			_checkedEmojis.Add(emojiString);
		}
	}

	private bool getCheckedStateForEmoji(string emojiString)
	{
		return _checkedEmojis.Contains(emojiString);
	}
}
