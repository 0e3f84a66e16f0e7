/*
 * Declares data exchange contracts: every job is loggable by Id and BrainId, sync jobs add a job
 * type, and loggers come from a provider by name.
 */
using System;

namespace WelreLio.Core.DataExchange
{
	public interface IDataExchangeJob : IDataExchangeLoggable
	{
		Guid UserId { get; }
		AccessContext AccessContext { get; }
		EntityQuery EntityQuery { get; }
	}

	public interface IDataExchangeLoggable
	{
		Guid Id { get; }
		Guid BrainId { get; }
	}

	public interface IDataExchangeLoggerProvider
	{
		IDataExchangeLogger GetLogger(string loggerName);
	}

	public interface ISyncJob : IDataExchangeJob, IDataExchangeLoggable
	{
		Model.SyncJobType JobType { get; }
	}
}
