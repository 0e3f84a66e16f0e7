/*
 * Chooses between CommonMark and the WelreLio11 flavor of Markdown.
 */
namespace Keza
{
    public enum MarkdownMode
    {
		CommonMark,
		WelreLio11,
	}
}
