/*
 * Error raised for launcher platform failures, optionally carrying the HTTP status code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Brivilix.Launcher;

public sealed class PlatformException(string message, System.Net.HttpStatusCode? status = null) : Exception(message)
{
    public System.Net.HttpStatusCode? Status { get; } = status;
}
