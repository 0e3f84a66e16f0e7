/*
 * Keeps three in-memory stores keyed by Guid: thought clipboard bundles, attach path infos and
 * lists of thought ids. Bundles and path infos are stored under the Id they carry. Thought lists
 * are stored under a key the caller supplies, so that key need not match anything in the list.
 * Each getter reads only from the store its matching save method writes to, and nothing links the
 * three stores.
 */
using System;
using System.Collections.Generic;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;

namespace WelreLio.Core.Data.Implementation
{
    public sealed class InMemoryCoreCache : ICoreCache
    {
        private readonly ConcurrentSerializedKeyStore<Guid, ThoughtClipboardBundle> thoughtClipboardBundles = new ConcurrentSerializedKeyStore<Guid, ThoughtClipboardBundle>();
        private readonly ConcurrentSerializedKeyStore<Guid, List<Guid>> thoughtIdLists = new ConcurrentSerializedKeyStore<Guid, List<Guid>>();
        private readonly ConcurrentSerializedKeyStore<Guid, AttachPathInfo> attachPathInfos = new ConcurrentSerializedKeyStore<Guid, AttachPathInfo>();

        public void SaveThoughtBundle(ThoughtClipboardBundle bundle)
        {
            thoughtClipboardBundles.Set(bundle.Id, bundle);
        }

        public ThoughtClipboardBundle GetThoughtBundle(Guid id)
        {
            return thoughtClipboardBundles.GetOrDefault(id);
        }

        public void SaveAttachPathInfo(AttachPathInfo info)
        {
            attachPathInfos.Set(info.Id, info);
        }

        public AttachPathInfo GetAttachPathInfo(Guid id)
        {
            return attachPathInfos.GetOrDefault(id);
        }

        public void SaveThoughtList(Guid id, List<Guid> thoughtIds)
        {
            thoughtIdLists.Set(id, thoughtIds);
        }

        /// <summary>
        /// Unlike the other two getters, this calls Get rather than GetOrDefault on its store.
        /// </summary>
        public List<Guid> GetThoughtList(Guid id)
        {
            return thoughtIdLists.Get(id);
        }
    }
}
