/*
 * Serializable metadata for one brain: its id and a Guid-to-int access map are written under the
 * data-member names BrainAccess and BrainId, while InferredBrainKey and UserId are left out of
 * serialization and change only through their setter methods.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core;

namespace WelreLio.Client;

[DataContract]
public sealed class BrainMetaData
{
    [DataMember(Name = "BrainAccess")]
    public Dictionary<Guid, int> BrainAccess { get; set; } = new();

    [DataMember(Name = "BrainId")]
    public Guid BrainId { get; set; }

    [IgnoreDataMember] public int InferredBrainKey { get; private set; }

    public void SetInferredBrainKey(int brainKey)
    {
        InferredBrainKey = brainKey;
    }

    [IgnoreDataMember] public Guid UserId { get; private set; }

    public void SetUserId(Guid userId)
    {
        UserId = userId;
    }

    public static readonly string FILE_NAME = "Brain.meta";
}
