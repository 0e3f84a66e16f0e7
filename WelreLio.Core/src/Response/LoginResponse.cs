using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Login outcome with the user's identity, account type, session id, services expiry, group ids and
/// the values stored in LVer, LVUntil and LHCheck. Two enums are stored as integer properties,
/// AccountTypeInt and FailureReasonInt, which carry the DataMember names, and typed wrapper
/// properties cast to and from them. The CreateSuccess factory fills the identity and account
/// fields. SessionId and FailureReason are not among its parameters, so callers set them
/// separately.
/// </summary>
public class LoginResponse : Response<LoginResponse>
{
    [DataMember(Name = "UserId")]
    public Guid? UserId { get; set; }

    [DataMember(Name = "Email")]
    public string Email { get; set; }

    [DataMember(Name = "Username")]
    public string Username { get; set; }

    [DataMember(Name = "FirstName")]
    public string FirstName { get; set; }

    [DataMember(Name = "LastName")]
    public string LastName { get; set; }

    [DataMember(Name = "Message")]
    public string Message { get; set; }

    [DataMember(Name = "Expiration")]
    public DateTime ServicesExpiration { get; set; }

    [DataMember(Name = "sid")]
    public Guid? SessionId { get; set; }

    [DataMember(Name = "x")]
    public int LVer { get; set; }

    [DataMember(Name = "d")]
    public DateTime LVUntil { get; set; }

    [DataMember(Name = "c")]
    public string LHCheck { get; set; }

    [DataMember(Name = "AccountType")]
    public int AccountTypeInt { get; set; }

    /// <summary>
    /// This property has no serialized name of its own and reads and writes AccountTypeInt by a
    /// plain cast, so both always agree.
    /// </summary>
    public AccountType AccountType
    {
        get { return (AccountType)AccountTypeInt; }
        set { AccountTypeInt = (int)value; }
    }

    [DataMember(Name = "FailureReason")]
    public int FailureReasonInt { get; set; }

    /// <summary>
    /// Works like AccountType, backed by FailureReasonInt; a response where FailureReason is never
    /// set reads back the enum value at 0.
    /// </summary>
    public LoginFailureReason FailureReason
    {
        get { return (LoginFailureReason)FailureReasonInt; }
        set { FailureReasonInt = (int)value; }
    }

    /// <summary>
    /// IsVerified and IsTwoFactorAuthEnabled carry no DataMember attribute, unlike the surrounding
    /// properties.
    /// </summary>
    public bool IsVerified { get; set; }

    public bool IsTwoFactorAuthEnabled { get; set; }

    /// <summary>
    /// Starts as an empty list, but CreateSuccess replaces it with the groupIds argument as given,
    /// null included.
    /// </summary>
    [DataMember(Name = "GroupIds")]
    public List<Guid> GroupIds { get; set; } = new();

    /// <summary>
    /// Parameter names differ from the property names: proVersion goes to LVer, licenseValidUntil
    /// to LVUntil, licenseHashCheck to LHCheck, and servicesValidUntil to ServicesExpiration.
    /// SessionId stays null and FailureReasonInt stays 0.
    /// </summary>
    public static LoginResponse CreateSuccess(Guid userId, string emailAddress, string userName, string firstName,
        string lastName, AccountType accountType, bool isVerified, bool isTwoFactorAuthEnabled,
        int proVersion, DateTime licenseValidUntil, string licenseHashCheck, DateTime servicesValidUntil,
        string message, List<Guid> groupIds)
    {
        return new LoginResponse
        {
            UserId = userId,
            Email = emailAddress,
            Username = userName,
            FirstName = firstName,
            LastName = lastName,
            LVer = proVersion,
            LVUntil = licenseValidUntil,
            LHCheck = licenseHashCheck,
            ServicesExpiration = servicesValidUntil,
            AccountType = accountType,
            IsVerified = isVerified,
            IsTwoFactorAuthEnabled = isTwoFactorAuthEnabled,
            Message = message,
            GroupIds = groupIds
        };
    }
}
