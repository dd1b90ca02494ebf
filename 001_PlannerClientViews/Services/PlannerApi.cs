using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Planner.Contracts;
using Planner.Contracts.Auth;
using Planner.Contracts.Common;

namespace Planner.Client.Services;

/// <summary>A call the server refused or could not take; Message is what the user is shown.</summary>
public sealed class ApiException(string message) : Exception(message);

/// <summary>
/// The one client of the Planner server's REST API that the view models share: the server address,
/// the bearer token from sign-in and the Optional-aware JSON options.
/// </summary>
public sealed class PlannerApi
{
    public static readonly JsonSerializerOptions Json = OptionalJson.CreateOptions();

    private readonly HttpClient _http;

    /// <summary>Throws ApiException when the address is not an http(s) URL.</summary>
    public PlannerApi(string? server)
    {
        if (!Uri.TryCreate(server?.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var address)
            || address.Scheme is not ("http" or "https"))
        {
            throw new ApiException("Enter the server's address, such as http://planner.internal:8080.");
        }
        // No overall timeout: the event stream stays open; each call sets its own below.
        _http = new HttpClient { BaseAddress = address, Timeout = Timeout.InfiniteTimeSpan };
    }

    public Uri Server => _http.BaseAddress!;

    public UserSummary Me { get; private set; } = null!;

    public async Task SignInAsync(string? email, string? password, string clientVersion)
    {
        var answer = await PostAsync<SignInResponse>("api/sign-in", new SignInRequest(email ?? "", password ?? "", clientVersion));
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", answer.Token);
        Me = answer.User;
    }

    /// <summary>Drops the token; the event stream ends with the workspace that reads it.</summary>
    public void SignOut() => _http.DefaultRequestHeaders.Authorization = null;

    public Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path, null);

    public Task<T> PostAsync<T>(string path, object body) => SendAsync<T>(HttpMethod.Post, path, body);

    public Task<T> PatchAsync<T>(string path, object body) => SendAsync<T>(HttpMethod.Patch, path, body);

    public Task<T> PutAsync<T>(string path, object body) => SendAsync<T>(HttpMethod.Put, path, body);

    public Task DeleteAsync(string path) => SendAsync<object?>(HttpMethod.Delete, path, null);

    public Task<Stream> OpenEventsAsync(CancellationToken cancellation) => _http.GetStreamAsync("api/events", cancellation);

    public Task<HttpResponseMessage> DownloadAsync(string path) =>
        _http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: Json)
        };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, timeout.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            throw new ApiException($"Cannot reach the server at {Server}.");
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                ApiError? error = null;
                try
                {
                    error = await response.Content.ReadFromJsonAsync<ApiError>(Json);
                }
                catch (JsonException)
                {
                    // not one of the server's own refusals
                }
                throw new ApiException(error?.Message ?? $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
            return response.StatusCode == HttpStatusCode.NoContent ? default! : (await response.Content.ReadFromJsonAsync<T>(Json))!;
        }
    }
}
