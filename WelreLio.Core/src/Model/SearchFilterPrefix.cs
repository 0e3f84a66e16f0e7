/*
 * Kinds of search filter prefix, Type 1 through ForgottenDate 12, with Undefined 0 as the default.
 * Link takes 11, between PathsToTrim 10 and ForgottenDate 12.
 */
using System;

namespace WelreLio.Core.Model
{
    public enum SearchFilterPrefix
    {
        Undefined = 0,
        Type = 1,
        Tag = 2,
        Kind = 3,
        Access = 4,
        Created = 5,
        Modified = 6,
        AttachmentType = 7,
        AttachmentSize = 8,
        DuplicateThoughtNames = 9,
        PathsToTrim = 10,
        /// <summary>Thoughts linked to a given thought.</summary>
        Link = 11,
        ForgottenDate = 12,
    }
}
