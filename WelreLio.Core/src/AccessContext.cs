/*
 * Describes one caller's access to one brain: user, account, brain, access level with derived
 * read, write and admin checks, a pro flag, group ids and actor kind. It is an immutable value
 * whose JSON form is handled by the nested converter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelreLio.Core.Model;

namespace WelreLio.Core
{
  [JsonConverter( typeof( CustomJsonConverter ) )]
  public partial struct AccessContext
  {
    /// <summary>
    /// Writer and Admin also count as readers; any AccessType not listed gives false.
    /// </summary>
    public bool CanRead
    {
      get
      {
        switch( AccessType )
        {
          case AccessType.Reader:
          case AccessType.Writer:
          case AccessType.Admin:
          case AccessType.PublicReader:
            return true;
          default:
            return false;
        }
      }
    }

    public bool CanWrite
    {
      get
      {
        switch( AccessType )
        {
          case AccessType.Writer:
          case AccessType.Admin:
            return true;
          default:
            return false;
        }
      }
    }

    public bool CanAdmin
    {
      get
      {
        return AccessType == AccessType.Admin;
      }
    }

    public Guid UserId { get; }
    public string AccountKey { get; }
    public Guid BrainId { get; }
    public string BrainKey { get; }
    public AccessType AccessType { get; }
    public bool AllowPro { get; }

    public string CombinedKey
    {
      get
      {
        // Below 10 combined characters both keys are simply joined, e.g. "ab12" and "cd34" give
        // "ab12+cd34"; longer keys also append AccessType and AllowPro.
        if( IsUsingLocalBrainFolders )
          return AccountKey + "+" + BrainKey;

        return $"{AccountKey}+{BrainKey}+{AccessType}+{AllowPro}";
      }
    }

    public bool IsUserMetaBrain
    {
      get
      {
        return UserMetaBrainHelper.IsUserMetaBrainId( BrainId, UserId );
      }
    }

    public IReadOnlyList<Guid> GroupIds { get; }

    public ModificationLog.ActorType Actor { get; }

    public AccessContext( Guid userId, string accountKey, Guid brainId, string brainKey, AccessType accessType, bool allowPro ) :
      this( userId, accountKey, brainId, brainKey, accessType, allowPro, new List<Guid>(), ModificationLog.ActorType.User )
    {
    }

    public AccessContext( Guid userId, string accountKey, Guid brainId, string brainKey, AccessType accessType, bool allowPro, List<Guid> groupIds, ModificationLog.ActorType actorType )
    {
      UserId = userId;
      AccountKey = accountKey;
      BrainId = brainId;
      BrainKey = brainKey;
      AccessType = accessType;
      AllowPro = allowPro;
      // groupIds must not be null; AsReadOnly wraps rather than copies, so later changes to the
      // passed list show through GroupIds.
      GroupIds = groupIds.AsReadOnly();
      Actor = actorType;
    }

    private bool IsUsingLocalBrainFolders
    {
      get
      {
        // Throws when either key is null, as in a default-constructed struct.
        return AccountKey.Length + BrainKey.Length < 10;
      }
    }
  }
}
