using PelbeNia.Scanner.Api.Http;
using PelbeNia.Scanner.Api.Mock;
using PelbeNia.Scanner.Contracts.Api;

namespace PelbeNia.Scanner.App;

/// <summary>
/// Creates an API client bound to the given base URL.
/// </summary>
public interface IScannerApiClientFactory
{
    IScannerApiClient Create(string apiBaseUrl);
}
