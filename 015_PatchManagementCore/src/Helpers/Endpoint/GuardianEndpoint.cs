namespace Patch.Management.Core.Helpers.Endpoint;

/// <summary>The Guardian server address stored on this endpoint (the host a rebranded PM server runs on).</summary>
public interface IGuardianServerAddress
{
    /// <summary>The stored address, or null when there is none.</summary>
    string? Read();
}

/// <summary>The Guardian product this endpoint was built for.</summary>
public interface IGuardianProduct
{
    /// <summary>The product's brand code, as PM servers name it in discovery and in <c>X-PM-Product</c>; null when unknown.</summary>
    string? Code { get; }
}
