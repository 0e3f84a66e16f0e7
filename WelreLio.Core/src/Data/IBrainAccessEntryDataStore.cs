using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreLio.Core.Model;

namespace WelreLio.Core.Data
{
	/// <summary>
	/// Abstracts data layer for brain access entry (permissions) operations
	/// </summary>
	public interface IBrainAccessEntryDataStore
	{
		/// <summary>
		/// Gets all brain access entries for a brain
		/// </summary>
		Task<List<CoreBrainAccessEntry>> GetBrainAccessEntriesForBrainAsync(Guid brainId);

		/// <summary>
		/// Gets a specific brain access entry
		/// </summary>
		Task<CoreBrainAccessEntry> GetBrainAccessEntryAsync(Guid brainId, Guid accessorId);

		/// <summary>
		/// Adds brain access entries
		/// </summary>
		Task AddBrainAccessEntriesAsync(List<CoreBrainAccessEntry> brainAccessEntries);
	}
}
