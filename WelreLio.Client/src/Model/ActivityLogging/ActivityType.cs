/*
 * Numeric codes for logged activities: user actions take 1 to 7, and system events take values
 * from 10001 up.
 */
namespace WelreLio.Client.Model.ActivityLogging;

public enum ActivityType {
	Undefined = 0,

	// Normal/user activities

	ThoughtActivated = 1,
	ThoughtEdited = 2,
	BrainOpened = 3,
	UserLogin = 4,
	AccountCreated = 5,
	Searched = 6,
	ExternalLogin = 7,

	// System activities

	SystemActivitiesStart = 10000,
	/// <summary>
	/// Every system value is above SystemActivitiesStart (10000), while every user value stays
	/// below it.
	/// </summary>
	ServerStarted = 10001,
	ServerStopping = 10002,
	SearchServerStarted = 10003,
	SearchServerStopping = 10004,
	HighMemoryUsageDetected = 10100,
	SearchServerHighMemoryUsageDetected = 10101,
}
