/*
 * Routes file-download requests to one of two worker pools that are created together and share one
 * handler. AddFileDownloaderHandler must run before any EnqueueFileDownloader call, or enqueuing
 * throws. Calling it a second time also throws. The prioritize flag only chooses which pool gets
 * the request.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;

namespace WelreLio.Core.Data.Implementation
{
    public sealed class InMemoryCoreQueue : ICoreQueue
    {
        private MultiThreadedWorkerPool<UrlInfoUpdateRequest> fileDownloaderWorker;
        private MultiThreadedWorkerPool<UrlInfoUpdateRequest> priorityFileDownloaderWorker;

        public void AddFileDownloaderHandler(Func<UrlInfoUpdateRequest, Task> workerFunc)
        {
            if (fileDownloaderWorker != null)
            {
                throw new Exception("Cannot add filedownloader handler - it already exists.");
            }

            fileDownloaderWorker = new MultiThreadedWorkerPool<UrlInfoUpdateRequest>(1, workerFunc, int.MaxValue);
            // Both pools get the same workerFunc, so a prioritized request runs the same handler
            // in its own pool, kept apart from the normal pool's work.
            priorityFileDownloaderWorker = new MultiThreadedWorkerPool<UrlInfoUpdateRequest>(1, workerFunc, int.MaxValue);
        }

        public void EnqueueFileDownloader(UrlInfoUpdateRequest request, bool prioritize)
        {
            // Only this field is checked. That also covers the priority pool, because
            // AddFileDownloaderHandler always sets both fields together.
            if (fileDownloaderWorker == null)
            {
                throw new Exception("Cannot enqueue filedownloader - it has not been initialized. Make sure to instantiate something that calls AddFileDownloaderHandler.");
            }

            if (prioritize)
            {
                priorityFileDownloaderWorker.AddWork(request);
                return;
            }

            fileDownloaderWorker.AddWork(request);
        }
    }
}
