using System.Text;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Path;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// Base of the client API on TCP 8016: a client names itself in the X-Hostname header, 204 means
/// there is nothing for it.
/// </summary>
[ApiController]
[Route("[controller]/[action]")]
public abstract class ClientApiController : ControllerBase
{
    /// <summary>The calling client's host name, usable as a file name; null when missing.</summary>
    protected string? Hostname
    {
        get
        {
            string host = Request.Headers["X-Hostname"].ToString().Trim();
            return host.Length > 0 && host == Path.GetFileName(host) && host is not ("." or "..") ? host : null;
        }
    }

    protected string RemoteIp => HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";

    protected string Folder(string folderStructure)
        => HttpContext.RequestServices.GetRequiredService<IPathHelper>().GetResourcePath(folderStructure);

    protected async Task<string> ReadBodyAsync()
    {
        using StreamReader reader = new(Request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    protected static bool TryRead<T>(string json, out T value) => JsonDefaults.TryDeserialize(json, out value, out _);

    /// <summary>Stores an uploaded file as <c>folder/host/name</c> (the name without any path).</summary>
    protected async Task SaveUploadAsync(string folder, string host, string fileName)
    {
        string target = Path.Combine(folder, host);
        Directory.CreateDirectory(target);
        await using FileStream file = System.IO.File.Create(Path.Combine(target, Path.GetFileName(fileName)));
        await Request.Body.CopyToAsync(file);
    }
}
