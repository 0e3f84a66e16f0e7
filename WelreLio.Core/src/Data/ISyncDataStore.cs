using WelreLio.Core.Model;
using System;
using System.IO;
using System.Threading.Tasks;

namespace WelreLio.Core.Data
{
	/// <summary>
	/// Abstracts sync data storage operations. Each platform provides its own implementation.
	/// </summary>
	public interface ISyncDataStore
	{
		Task<StreamReader> GetReaderAsync(Guid syncId, SyncDataType dataType, string filename);
		Task<StreamWriter> GetWriterAsync(Guid syncId, SyncDataType dataType, string filename);
		Task<Stream> GetStreamAsync(Guid syncId, SyncDataType dataType, string filename,
			FileAccess fileAccess, long offsetStart, long length);
		Task<int> CountItemsAsync(Guid syncId, SyncDataType dataType, string filename);
		bool Exists(Guid syncId, SyncDataType dataType, string filename);
		bool DirectoryExists(Guid syncId, SyncDataType dataType);
		Task<long> GetLengthAsync(Guid syncId, SyncDataType dataType, string sourceLocation);
		Task<ICSharpCode.SharpZipLib.Zip.ZipOutputStream> GetZipOutputStreamAsync(Guid syncId, SyncDataType dataType);
		Task DeleteAsync(Guid syncId);
		/// <summary>
		/// Lets callers strip the base path prefix from full paths to get relative locations.
		/// </summary>
		int GetBasePathLength();
		void CreateDirectory(Guid syncId, SyncDataType dataType, string dirName);
		/// <summary>
		/// Expected to throw when fewer than spaceNeeded bytes are free, before any large write
		/// starts.
		/// </summary>
		void VerifyFreeSpaceAvailable(Guid syncId, SyncDataType dataType, long spaceNeeded);
		Task PrepareForProcessingAsync(Guid syncId);
		Task CleanUpDataAsync(Guid syncId, SyncDataType dataType);
		/// <summary>
		/// Moves between data type areas of the same sync while keeping the same relative location.
		/// </summary>
		Task MoveFileAsync(Guid syncId, SyncDataType sourceDataType, SyncDataType destDataType, string location);
		Task CopyFileAsync(Guid syncId, SyncDataType sourceDataType, SyncDataType destDataType, string location);
		Task MoveFileToPathAsync(Guid syncId, SyncDataType dataType, string location, string destinationFile);
		Task CopyFileToPathAsync(Guid syncId, SyncDataType dataType, string location, string destinationFile);
		Task MoveSubDirectoriesAsync(Guid syncId, SyncDataType sourceType, SyncDataType destType);
		string GetFinalPath(Guid syncId);
		string GetImportPath(Guid syncId);

		/// <summary>
		/// Write a chunk to a blob at the given location using a per-chunk staging file.
		/// Each chunk writes to its own staging file so concurrent chunks never corrupt each other.
		/// </summary>
		Task WriteChunkAsync(Guid syncId, SyncDataType dataType, string location, Stream stream, int chunkIndex);

		/// <summary>
		/// Concatenate staged chunk files into the final blob at the given location.
		/// Cleans up staging files. Returns total bytes written.
		/// </summary>
		Task<long> FinalizeBlobAsync(Guid syncId, SyncDataType dataType, string location, int chunkCount);
	}
}
