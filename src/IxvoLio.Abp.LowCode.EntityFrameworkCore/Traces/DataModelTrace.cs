/*
 * Logs the SQL statements handed to it as an ITrace: each one at Debug level before it runs, then
 * at Information level with its elapsed milliseconds.
 */
using Microsoft.Extensions.Logging;
using RepoDb;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.LowCode.Traces;

public interface IDataModelTrace : ITrace
{
}

/// <summary>记录数据表的每一条语句</summary>
public class DataModelTrace : IDataModelTrace, ITransientDependency
{
    private readonly ILogger<DataModelTrace> _logger;

    public DataModelTrace(ILogger<DataModelTrace> logger)
    {
        _logger = logger;
    }

    public void BeforeExecution(TraceLog log)
    {
        _logger.LogDebug("{Key}: {Statement}", log.Key, log.Statement);
    }

    public void AfterExecution(TraceLog log)
    {
        // ExecutionTime is nullable; when it is unset the elapsed value logs as null.
        _logger.LogInformation("{Key} ({Elapsed} ms): {Statement}", log.Key, log.ExecutionTime?.TotalMilliseconds, log.Statement);
    }
}
