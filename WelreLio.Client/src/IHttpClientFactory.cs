/*
 * Supplies HttpClient instances through a single parameterless factory method.
 */
namespace WelreLio.Client;

public interface IHttpClientFactory
{
    HttpClient CreateClient();
}
