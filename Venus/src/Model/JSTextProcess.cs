/*
 * Plain data holder pairing a text span (Index, Length) with a property name and value.
 */
using System.Reflection;

namespace Venus.Model
{
    [Obfuscation(Exclude = true)]
    public class JSTextProcess
    {
        public int Index { get; set; }
        public int Length { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
    }
}
