/*
 * Serializable license record holding LVer, LVUntil, LHCheck and an account type. The account type
 * is written and read through its integer mirror AccountTypeInt, and the enum property itself is
 * left out of the contract.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace WelreLio.Core.Model;

[DataContract]
public class LicenseData
{
	[DataMember(Name = "LVer")]
	public int LVer { get; set; }

	[DataMember(Name = "LVUntil")]
	public DateTime LVUntil { get; set; }

	[DataMember(Name = "LHCheck")]
	public string LHCheck { get; set; }

	[DataMember(Name = "AccountTypeInt")]
	public int AccountTypeInt
	{
		get => (int)AccountType;
		set => AccountType = (AccountType)value;
	}

	[IgnoreDataMember]
	public AccountType AccountType { get; set; }

	public LicenseData(int lVer, DateTime lVUntil, string lHCheck, AccountType accountType)
	{
		LVer = lVer;
		LVUntil = lVUntil;
		LHCheck = lHCheck;
		AccountType = accountType;
	}
}
