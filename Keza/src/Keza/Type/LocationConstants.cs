/*
 * Names the files in the font data: license, description and metadata files, the five sorted
 * family-name lists, and a sample font.
 */
using System;
using Keza.Type;

namespace Keza.Type
{
  public class LocationConstants
  {
    public const string LicenseFileName = "LICENSE.txt";
    public const string DescriptionFileName = "DESCRIPTION.en_us.html";
    public const string MetaFileName = "METADATA.pb";
    /// <summary>
    /// These five list names match the suffixes FontSelectionHelper appends to the download base
    /// for each sort order.
    /// </summary>
    public const string NamesFileName = "_names.txt";
    public const string NamesByPopularityFileName = "_names_popularity.txt";
    public const string NamesByTrendingFileName = "_names_trending.txt";
    public const string NamesByDateFileName = "_names_date.txt";
    public const string NamesByStylesFileName = "_names_styles.txt";
    public const string SampleFontFilename = "sample.ttf";
  }
}
