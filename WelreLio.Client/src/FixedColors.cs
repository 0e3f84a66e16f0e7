/*
 * A fixed named colour palette stored as a flat array of name and hex pairs, so index n uses
 * elements 2n and 2n+1 and Count is half the array length, 10 here. The last entry, "None", has no
 * hex value and yields Color.Transparent. No index is bounds-checked, so n outside 0 to Count-1
 * throws.
 */
using WelreLio.Graphics;

namespace WelreLio.Client;

public static class FixedColors
{
    private static string[] Definitions = new[]
                                          {
                                              "Red", "#ff0000",
                                              "Orange", "#ff6600",
                                              "Yellow", "#d4a017",
                                              "Olive", "#808000",
                                              "Green", "#008000",
                                              "Teal", "#008080",
                                              "Blue", "#0000ff",
                                              "Indigo", "#6a00b3",
                                              "Violet", "#9933cc",
                                              "None", null
                                          };
    
    public static int Count => Definitions.Length / 2;
    public static string GetColorName(int n) => Definitions[n * 2];
    public static Color GetColor(int n)
    {
        // For example, n = 2 reads element 5, "#d4a017", the value for Yellow.
        string colStr = Definitions[n * 2 + 1];
        if (colStr == null)
        {
            return Color.Transparent;
        }

        return Color.FromHexString(colStr, Color.Black);
    }
}
