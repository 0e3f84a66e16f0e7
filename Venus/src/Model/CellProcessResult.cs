/*
 * Pairs a cell id and hash value with a list of JSTextProcess entries that starts empty.
 */
using System.Reflection;

namespace Venus.Model;

[Obfuscation(Exclude = true)]
public class CellProcessResult
{
    public string CellId { get; set; } = "";
    public string HashValue { get; set; } = "";
    public List<JSTextProcess> Processes { get; set; } = [];
}
