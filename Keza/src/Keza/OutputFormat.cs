/*
 * Lists the output formats, numbered from 1 so 0 matches none.
 */
namespace Keza
{
    // PUB ENUM...
	//
	public enum OutputFormat
	{
		PDF = 1,
		HTML = 2,
		Markdown = 3,
		Text = 4,
	}
}
