/*
 * Property bags with no logic: a cursor state made of anchor and focus positions plus a time
 * value, and input details holding that state, an input type and data.
 */
using Ixlerio.Model;
namespace Keza.Model
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class JSCursorState
    {
        public JSTextPosition? anchor { get; set; }
        public JSTextPosition? focus { get; set; }
        public long time { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class JSInputInfo
    {
        public JSCursorState? positionInfo { get; set; }
        public string? inputType { get; set; }
        public string? data { get; set; }

    }
}
