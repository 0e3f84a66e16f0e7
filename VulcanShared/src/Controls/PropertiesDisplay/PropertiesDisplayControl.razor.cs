/*
 * Exposes two maps, one for delta properties and one for analysis properties, as settable
 * properties over backing fields. Each entry maps a string to a pair of Key and dataKey. The
 * setter swaps the whole dictionary reference instead of copying entries.
 */
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using VulcanShared.Pages;

namespace VulcanShared.Controls.PropertiesDisplay
{
	public partial class PropertiesDisplayControl : BaseContainer
	{
		public Dictionary<string, (string Key, string dataKey)> AvailableDeltaProperties
		{
			get => _availableDeltaProperties;
			set => _availableDeltaProperties = value;
		}

		public Dictionary<string, (string Key, string dataKey)> AvailableAnalysisProperties
		{
			get => _availableAnalysisProperties;
			set => _availableAnalysisProperties = value;
		}
	}
}
