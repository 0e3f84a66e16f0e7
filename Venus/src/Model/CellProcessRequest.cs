/*
 * Holds a cell's text, hash value and id; each defaults to an empty string.
 */
using System.Reflection;

namespace Venus.Model;

[Obfuscation(Exclude = true)]
public class CellProcessRequest
{
    public string Text { get; set; } = "";
    public string HashValue { get; set; } = "";
    public string CellId { get; set; } = "";
}
