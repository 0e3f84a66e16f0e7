/*
 * Implements IBrainAccessEntryDataStore by taking a connection from IClientDataConnectionManager
 * for each call and disposing it in a finally block, whether the call succeeds or throws. Reads
 * pass straight through to the connection. Adding entries reads the brain's stored entries and
 * merges them with the new ones into one accessor-to-access-type map. That map then replaces the
 * brain's set before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Core.Data;
using WelreLio.Core.Model;

namespace WelreLio.Client.Data
{
    public class ClientBrainAccessEntryDataStore : IBrainAccessEntryDataStore
    {
        private readonly IClientDataConnectionManager _clientDataConnectionManager;
        public ClientBrainAccessEntryDataStore(IClientDataConnectionManager clientDataConnectionManager)
        {
            _clientDataConnectionManager = clientDataConnectionManager;
        }
        public async Task<List<CoreBrainAccessEntry>> GetBrainAccessEntriesForBrainAsync(Guid brainId)
        {
            ClientDataConnection conn = _clientDataConnectionManager.GetConnection();
            try
            {
                return await conn.GetBrainAccessEntriesForBrainAsync(brainId);
            }
            finally
            {
                // If GetConnection returned null, the call above throws and disposal is skipped.
                if (conn != null)
                {
                    await conn.DisposeAsync();
                }
            }
        }

        public async Task<CoreBrainAccessEntry> GetBrainAccessEntryAsync(Guid brainId, Guid accessorId)
        {
            ClientDataConnection conn = _clientDataConnectionManager.GetConnection();
            try
            {
                return await conn.GetBrainAccessEntryAsync(brainId, accessorId);
            }
            finally
            {
                if (conn != null)
                {
                    await conn.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Merges new entries with stored ones and rewrites welrelio's whole set in one save.
        /// </summary>
        public async Task AddBrainAccessEntriesAsync(List<CoreBrainAccessEntry> brainAccessEntries)
        {
            // Null or empty input returns without opening a connection.
            if (brainAccessEntries == null || brainAccessEntries.Count == 0)
            {
                return;
            }

            ClientDataConnection conn = _clientDataConnectionManager.GetConnection();
            try
            {
                // Welrelio of the first entry is used for all, so entries are expected to share one
                // brain.
                var brainId = brainAccessEntries.First().BrainId;
                var existingEntries = await conn.GetBrainAccessEntriesForBrainAsync(brainId);
                var allEntries = existingEntries.Concat(brainAccessEntries).ToList();
                // Only AccessorId and AccessType carry into the replacement. An accessor appearing
                // twice across stored and new entries makes ToDictionary throw ArgumentException,
                // so nothing is replaced or saved.
                var entriesByAccessorId = allEntries.ToDictionary(e => e.AccessorId, e => e.AccessType);

                await conn.ReplaceBrainAccessEntriesAsync(brainId, entriesByAccessorId);
                // Saving runs on the same connection, after the replacement has completed.
                await conn.SaveChangesAsync();
            }
            finally
            {
                if (conn != null)
                {
                    await conn.DisposeAsync();
                }
            }
        }
    }
}
