using WelreLio.Core.Model.Transient;
using System;
using System.Threading.Tasks;

namespace WelreLio.Core.Data
{
	/// <summary>
	/// Abstracts background job queueing for brain operations.
	/// Provides generic enqueue methods rather than platform-specific queue names.
	/// </summary>
	public interface ICoreQueue
	{
		/// <summary>
		/// Register a handler that executes file downloads within the UI process
		/// (skips the queue entirely — used on desktop where the app already runs these)
		/// </summary>
		void AddFileDownloaderHandler(Func<UrlInfoUpdateRequest, Task> fileDownloaderWorkerFunc);

		/// <summary>
		/// Enqueue a file download/information update request
		/// </summary>
		void EnqueueFileDownloader(UrlInfoUpdateRequest request, bool prioritize);
	}
}
