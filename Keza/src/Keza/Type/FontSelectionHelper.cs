/*
 * Builds a paged, searchable list of font families as markup for a font picker. Init downloads
 * name lists for five sort orders into a shared static dictionary keyed by sort.
 * GetFontSelectionInfoAsync fetches a missing list on demand, then filters it by query and
 * optionally by local availability. It skips the first skipCount matches and renders at most
 * MaxFontsToShow entries. Each entry takes three markup lines, and
 * FontSelectionInfo.GetFamilyAtLine relies on that layout to map a line back to its family.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreLio.Sys.Logging;
using System.Text;
using System.Diagnostics;

namespace Keza.Type
{
  public class FontSelectionHelper
  {
    static ILogger logger = LogManager.GetLogger("Keza.Type.FontSelectionHelper");

    /// <summary>
    /// Page size: one call renders up to this many matches after the skipped ones.
    /// </summary>
    public const int MaxFontsToShow = 25;

    /// <summary>
    /// Used as the sample when sampleText is null or empty.
    /// </summary>
    const string pangram = "The quick brown fox jumps over a lazy dog.";

    /// <summary>
    /// Holds the raw downloaded text for each sort order, one name per line; a null value makes the
    /// lookup fall back to locally known fonts.
    /// </summary>
    static Dictionary<FontFamilySort, string> sortedNamesDict = new ();

    public class FontSelectionInfo
    {
      public List<string> fontFamilies = new ();
      public string markdown;
      public int matchCount;
      public int displayCount;
      public int skipCount;

      public string GetFamilyAtLine(int line)
      {
        if (line < 0 || line >= this.fontFamilies.Count * 3)
        {
          return null;
        }

        return this.fontFamilies[line / 3];
      }
    }

    /// <summary>
    /// Set once and never cleared, so only the first Init call downloads and later calls return at
    /// once.
    /// </summary>
    static bool isInitializing = false;

    static public async Task Init()
    {
      if (isInitializing)
      {
        return;
      }

      isInitializing = true;

      System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
      sw.Start();

      // Downloads run one after another, and the logged time in milliseconds covers all five.
      await FontSelectionHelper.DownloadSortedNames(FontFamilySort.Popularity);
      await FontSelectionHelper.DownloadSortedNames(FontFamilySort.Alpha);
      await FontSelectionHelper.DownloadSortedNames(FontFamilySort.Trending);
      await FontSelectionHelper.DownloadSortedNames(FontFamilySort.Date);
      await FontSelectionHelper.DownloadSortedNames(FontFamilySort.Style);

      logger.Info(LogMessage.Create($"Downloaded font lists in {sw.ElapsedMilliseconds}"));

      return;
    }

    /// <summary>
    /// Each sort order maps to its own suffix on the download base, and a new download replaces any
    /// list already stored for that sort.
    /// </summary>
    static public async Task DownloadSortedNames(FontFamilySort fontFamilySort)
    {
      var path = KezaPreferences.FontDownloadBase;
      switch (fontFamilySort)
      {
        case FontFamilySort.Popularity:
          path += "_names_popularity.txt";
          break;
        case FontFamilySort.Alpha:
          path += "_names.txt";
          break;
        case FontFamilySort.Date:
          path += "_names_date.txt";
          break;
        case FontFamilySort.Trending:
          path += "_names_trending.txt";
          break;
        case FontFamilySort.Style:
          path += "_names_styles.txt";
          break;
      }
      sortedNamesDict[fontFamilySort] = await KezaUtilities.DownloadStringAsync(path, true);
    }
    
    static public async Task<FontSelectionInfo> GetFontSelectionInfoAsync(FontFamilySort fontFamilySort, string query, bool onlyLocallyDownloadedFonts, string sampleText, string textColor, int skipCount)
    {
      // Only get the part up to the first carriage return to guarantee the sample text is only a single line.
      if (sampleText != null && sampleText.Contains("\n"))
      {
        sampleText = sampleText.Substring(0, sampleText.IndexOf("\n"));
      }

      var ret = new FontSelectionInfo();
      var sb = new StringBuilder();

      ret.matchCount = 0;
      ret.displayCount = 0;
      ret.skipCount = skipCount;

      // Lists absent from the dictionary are fetched first, so this works even before Init has
      // run.
      if (!sortedNamesDict.ContainsKey(fontFamilySort))
      {
        await DownloadSortedNames(fontFamilySort);        
      }
      var json = sortedNamesDict[fontFamilySort];
      string[] sortedNamesToSearch;
      
      if (json == null)
      {
        sortedNamesToSearch = TypefaceStorage.GetLocalFontNames();
      }
      else
      {
        sortedNamesToSearch = json.Split('\n');
      }
      
      var sampleStr = String.IsNullOrEmpty(sampleText) ? pangram : sampleText;
      var skipped = 0;

      foreach (var sortedName in sortedNamesToSearch)
      {
        // A null or blank query matches every name; otherwise the untrimmed query must appear
        // anywhere in the name, ignoring case.
        if (query == null || String.IsNullOrEmpty(query.Trim()) || sortedName.IndexOf(query, StringComparison.InvariantCultureIgnoreCase) != -1)
        {
          if (onlyLocallyDownloadedFonts == false || TypefaceStorage.IsFontInstalledOrDownloading(sortedName))
          {
            // Paging example: skipCount 25 with 60 matches skips the first 25 and displays matches
            // 26 to 50. matchCount still ends at 60, because every match is counted whether
            // skipped, shown or beyond the cap.
            if (skipped < ret.skipCount)
            {
              skipped++;
            }
            else if (ret.displayCount < MaxFontsToShow)
            {
              // The separator goes before every entry but the first, which keeps the
              // three-lines-per-family layout that GetFamilyAtLine expects.
              if (ret.displayCount > 0)
              {
                sb.Append("\n");
                sb.Append("----\n");
              }
              sb.Append($"{sortedName}:(style=\"color:#bbbbbb;font-size:0.75em;\"):\n");
              sb.Append($"{sampleStr}");
              // The sample line is styled with the family's own font and the given hex color.
              sb.Append($":(style=\"font-family:.{sortedName};color:#{textColor}\"):");
              ret.fontFamilies.Add(sortedName);
              ret.displayCount++;
            }
            ret.matchCount++;
          }
        }
      }

      ret.markdown = sb.ToString();
      return ret;
    }
  }
}
