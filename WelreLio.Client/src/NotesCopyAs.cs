/*
 * Formats notes can be copied as; PlainText is the default value.
 */
namespace WelreLio.Client;

public enum NotesCopyAs
{
    PlainText,
    Markdown,
    HTML
}
