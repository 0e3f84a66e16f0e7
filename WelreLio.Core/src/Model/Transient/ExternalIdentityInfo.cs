/*
 * Holds one external sign-in identity: its id, connection, email, creation time and last-use time,
 * each tagged with a DataMember name equal to the property name.
 */
using System;
using System.Runtime.Serialization;

namespace WelreLio.Core.Model.Transient;

public class ExternalIdentityInfo
{
    [DataMember(Name = "Id")]
    public Guid Id { get; set; }

    [DataMember(Name = "Connection")]
    public string Connection { get; set; }

    [DataMember(Name = "Email")]
    public string Email { get; set; }

    [DataMember(Name = "CreatedDateTime")]
    public DateTime CreatedDateTime { get; set; }

    [DataMember(Name = "LastUsedDateTime")]
    public DateTime LastUsedDateTime { get; set; }
}
