/*
 * Bundles a signed-in user's identity, names, account type, group ids and service expiry into one
 * object whose members carry DataMember names. FromLoginResponse fills it field by field from a
 * login response.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.Response;

namespace WelreLio.Core.Model.Transient;

public sealed class FullAccountInfo
{
    [DataMember(Name = "UserId")]
    public Guid UserId { get; set; }

    [DataMember(Name = "EmailAddress")]
    public string EmailAddress { get; set; }

    [DataMember(Name = "Username")]
    public string Username { get; set; }

    [DataMember(Name = "FirstName")]
    public string FirstName { get; set; }

    [DataMember(Name = "LastName")]
    public string LastName { get; set; }

    [DataMember(Name = "Message")]
    public string Message { get; set; }

    /// <summary>
    /// Tagged with the DataMember name Expiration rather than the property name.
    /// </summary>
    [DataMember(Name = "Expiration")]
    public DateTime ServicesExpiration { get; set; }

    /// <summary>
    /// This member and the next two are tagged with the one-letter DataMember names x, d and c
    /// instead of their property names.
    /// </summary>
    [DataMember(Name = "x")]
    public int LVer { get; set; }

    [DataMember(Name = "d")]
    public DateTime LVUntil { get; set; }

    [DataMember(Name = "c")]
    public string LHCheck { get; set; }

    [DataMember(Name = "AccountType")]
    public AccountType AccountType { get; set; }

    /// <summary>
    /// Starts as an empty list, so a freshly constructed instance has no null here until something
    /// assigns one.
    /// </summary>
    [DataMember(Name = "GroupIds")]
    public List<Guid> GroupIds { get; set; } = [];

    /// <summary>
    /// Copies the response's fields across one to one, with no validation or defaulting; the
    /// empty-list initializer for GroupIds is replaced by whatever the response holds.
    /// </summary>
    public static FullAccountInfo FromLoginResponse(LoginResponse response)
    {
        return new FullAccountInfo
        {
            UserId = response.UserId.Value,
            Username = response.Username,
            EmailAddress = response.Email,
            FirstName = response.FirstName,
            LastName = response.LastName,
            AccountType = response.AccountType,
            LVer = response.LVer,
            LHCheck = response.LHCheck,
            LVUntil = response.LVUntil,
            Message = response.Message,
            ServicesExpiration = response.ServicesExpiration,
            GroupIds = response.GroupIds,
        };
    }
}
