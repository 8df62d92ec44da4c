/*
 * Holds the caller's client address and user name, both nullable and settable.
 */
namespace Best.Api;

using System.Security.Claims;
using Microsoft.AspNetCore.Http;

public sealed class ApiCallContext
{
    public string? ClientAddress { get; set; }
    public string? UserName { get; set; }
}
