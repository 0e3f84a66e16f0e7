using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace WelreLio.Core.Response;

/// <summary>
/// T is the concrete subclass itself, so static factories return the derived type; a public
/// parameterless constructor is required.
/// </summary>
[DataContract]
public abstract class Response<T> where T : Response<T>, new()
{
    private const string ErrorUnimplemented = "Unimplemented";
    private const string ErrorUnauthorized = "Unauthorized";
    private const string ErrorRequiresPro = "Requires Pro";
    private const string ErrorUnknown = "Unknown Error";

    [DataMember(Name = "errors")]
    public List<string> Errors { get; set; }

    [DataMember(Name = "stamp")]
    public long Stamp { get; set; }

    [DataMember(Name = "status")]
    public ResponseStatus Status { get; set; }

    /// <summary>
    /// Omitted from JSON while null because EmitDefaultValue is false.
    /// </summary>
    [DataMember(Name = "evictorId", EmitDefaultValue = false)]
    public Guid? EvictorId { get; set; }

    /// <summary>
    /// Not serialized and not consulted by HasErrors; only ConvertTo copies it.
    /// </summary>
    public bool Failed { get; set; }

    /// <summary>
    /// New responses start as successes with an empty, non-null error list.
    /// </summary>
    public Response()
    {
        Status = ResponseStatus.Success;
        Errors = new List<string>();
    }

    public static T CreateUnimplementedError()
    {
        return CreateError(ErrorUnimplemented);
    }

    public static T CreateUnauthorizedError()
    {
        return CreateError(ErrorUnauthorized);
    }

    public static T CreateRequiresProError()
    {
        return CreateError(ErrorRequiresPro);
    }

    /// <summary>
    /// Status is applied after the message, so it overrides the Error default.
    /// </summary>
    public static T CreateError(ResponseStatus status, string error)
    {
        var err = CreateError(error);
        err.Status = status;
        return err;
    }

    /// <summary>
    /// A null or empty list ends in the generic unknown-error message.
    /// </summary>
    public static T CreateError(List<string> errors = null)
    {
        if (errors == null)
        {
            return CreateError(Array.Empty<string>());
        }

        return CreateError(errors.ToArray());
    }

    public static T CreateError(params string[] errors)
    {
        var resp = new T();
        resp.Status = ResponseStatus.Error;

        // Guarantees at least one message, so HasErrors is true for every created error and
        // the error list is never empty.
        if (errors.Length == 0)
        {
            errors = new string[] { "An unknown error has occurred" };
        }

        for (int i = 0; i < errors.Length; i++)
        {
            resp.Errors.Add(errors[i]);
        }

        return resp;
    }

    /// <summary>
    /// converts a response that has only errors -- as in, error status, a list of error messages,
    /// and a flag for if failed or not, but without any response data -- into any other type
    /// of error-only response object.  useful if you've got, say, a ResponseStatus error and you need to convert it to a
    /// SyncEligibilityResponse error response; you can convert it to a SyncEligibilityResponse that only has
    /// the ResponseStatus error on it.
    /// </summary>
    /// <typeparam name="T2"></typeparam>
    /// <returns></returns>
    public T2 ConvertTo<T2>() where T2 : Response<T2>, new()
    {
        var converted = new T2();
        converted.Status = Status;
        // The list instance is shared, not copied; adding errors to one response changes the
        // other.
        converted.Errors = Errors;
        converted.Failed = Failed;
        return converted;
    }

    public virtual void AddData(object data)
    {
    }

    public bool IsSuccess()
    {
        return !HasErrors();
    }

    public bool HasErrors()
    {
        // Either a non-empty error list or a non-Success status counts as failure.
        return Errors.Count > 0 || Status != ResponseStatus.Success;
    }

    public void SetError(string error)
    {
        // Drops earlier errors so only this message remains.
        Errors.Clear();
        Errors.Add(error);
        Status = ResponseStatus.Error;
    }

    public void SetUnknownError()
    {
        SetError(ErrorUnknown);
    }

    public bool HasUnauthorizedError()
    {
        // Matches the exact constant text; a reworded message will not be detected.
        return Errors.Count > 0 && Errors.Contains(ErrorUnauthorized);
    }

    public bool HasRequiresProError()
    {
        return Errors.Count > 0 && Errors.Contains(ErrorRequiresPro);
    }
}
