/*
 * Holds a plain queue entry record of ids, path, types and timestamps, plus a disposable handle
 * that calls the helper's Pause with one user/brain pair when built and Resume with the same pair
 * when disposed, so a using block brackets the pause.
 */
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Concurrent;
using System.IO;
using WelreLio.Sys;

namespace Deku.Services
{
    public class AsdvQueueItem
    {
        public Guid BrainId { get; set; }
        public Guid SourceId { get; set; }
        public string Path { get; set; }
        public AsdvQueueItemType Type { get; set; }
        public WelreLio.Core.Model.Attachment.EntityType EntityType { get; set; }
        public DateTime AddedDateTime { get; set; }
        public DateTime LastProcessedDateTime { get; set; }
        public DateTime LastChangeDetectedDateTime { get; set; }
    }

    public sealed class PauseHandle : IDisposable
    {
        private readonly DekuAttachmentSourceDirectoryVerifierHelper _helper;
        private readonly Tuple<Guid, Guid> _userBrainToIgnore;

        public PauseHandle(DekuAttachmentSourceDirectoryVerifierHelper helper, Tuple<Guid, Guid> userBrainToIgnore)
        {
            _helper = helper;
            _userBrainToIgnore = userBrainToIgnore;

            // Pause runs in the constructor, so any live handle has already paused its pair.
            _helper.Pause(userBrainToIgnore);
        }
        
        public void Dispose()
        {
            // Dispose keeps no flag, so disposing twice calls Resume twice.
            _helper.Resume(_userBrainToIgnore);
        }
    }
}
