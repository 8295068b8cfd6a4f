// Stand-in for the vendor's licence server (the proxy in front of the Lemon Squeezy License API that
// LicenseConfig.ApiBaseUrl names), which cannot be had here. It listens on loopback only, answers
// POST /v1/licenses/{activate|validate|deactivate} in that API's shape and always refuses: it never
// activates a key and never signs a token. Only the tests use it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ControllerMapper.Stubs.LicenseServer;

/// <summary>A loopback HTTP server that refuses every licence call and records what it was sent.</summary>
public sealed class RefusingLicenseServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<(string Path, IReadOnlyDictionary<string, string> Form)> _requests = new();

    public RefusingLicenseServer()
    {
        _listener.Start();
        BaseUrl = $"http://{IPAddress.Loopback}:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = AcceptAsync();
    }

    /// <summary>The address to put in LicenseConfig.ApiBaseUrl.</summary>
    public string BaseUrl { get; }

    /// <summary>Every call answered so far: its path and its form fields.</summary>
    public IReadOnlyCollection<(string Path, IReadOnlyDictionary<string, string> Form)> Requests => _requests;

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }

            _ = AnswerAsync(client);
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                using StreamReader reader = new(stream, Encoding.ASCII, leaveOpen: true);
                string path = (await reader.ReadLineAsync() ?? string.Empty).Split(' ') is [_, var target, ..] ? target : "/";
                int length = 0;
                for (string? line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        length = int.Parse(line["Content-Length:".Length..].Trim());
                    }
                }

                // A form body is URL-encoded ASCII, so its characters are its bytes.
                char[] body = new char[length];
                await reader.ReadBlockAsync(body);
                Dictionary<string, string> form = new string(body)
                    .Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split('=', 2))
                    .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair.ElementAtOrDefault(1) ?? string.Empty));
                _requests.Enqueue((path, form));

                (int code, string reason, object answer) = path switch
                {
                    "/v1/licenses/activate" => (400, "Bad Request", (object)new Refusal("This license key was not found.") { Activated = false }),
                    "/v1/licenses/validate" => (404, "Not Found", new Refusal("license_key not found.") { Valid = false }),
                    "/v1/licenses/deactivate" => (404, "Not Found", new Refusal("license_key not found.") { Deactivated = false }),
                    _ => (404, "Not Found", new Refusal("Not found.")),
                };
                byte[] json = JsonSerializer.SerializeToUtf8Bytes(answer, answer.GetType(), new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault,
                });
                byte[] head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {code} {reason}\r\nContent-Type: application/json\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head);
                await stream.WriteAsync(json);
            }
            catch (IOException)
            {
                // The client went away; nothing to answer.
            }
        }
    }

    /// <summary>The API's refusal: the call's flag false, the error, and no key, instance or meta.</summary>
    private sealed record Refusal(string Error)
    {
        public bool? Activated { get; init; }

        public bool? Valid { get; init; }

        public bool? Deactivated { get; init; }
    }
}
