using System;
using System.Collections.Generic;
using System.Linq;
using Ixlerio.View;

namespace Keza.View
{
    /// <summary>
    /// The built-in themes: the ones Theme carries as JSON (the light "Modern" theme and the dark
    /// theme). Names compare without case.
    /// </summary>
    public class ExampleThemes
    {
        readonly List<Theme> themes = new[] { Theme.LightModeThemeJson, Theme.DarkModeThemeJson }
            .Select(Theme.FromJson).Where(theme => theme != null).ToList();

        public List<Theme> Themes => themes;

        public Theme? GetTheme(string name) => themes.FirstOrDefault(theme => string.Equals(theme.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
