namespace Patch.Management.Server.Auth;

/// <summary>Declares the largest request body a LAN route accepts, bounding what an
/// unauthenticated LAN caller can make the agent read.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class LanRequestSizeLimitAttribute : Attribute
{
	public LanRequestSizeLimitAttribute(long maxBytes)
	{
		// Zero is accepted and allows an empty body only; a negative value fails when the
		// attribute is instantiated.
		if (maxBytes < 0)
			throw new ArgumentOutOfRangeException(nameof(maxBytes));
		MaxBytes = maxBytes;
	}

	public long MaxBytes { get; }
}
