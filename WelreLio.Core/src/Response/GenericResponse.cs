using System.Runtime.Serialization;

namespace WelreLio.Core.Response;

/// <summary>
/// Wraps one value of any type T under the serialized name "item", so callers can avoid a dedicated
/// response class.
/// </summary>
public class GenericResponse<T> : Response<GenericResponse<T>>
{
    [DataMember(Name = "item")]
    public T Item { get; set; }

    public static GenericResponse<T> CreateSuccess(T item)
    {
        return new GenericResponse<T>
        {
            Item = item
        };
    }
}
