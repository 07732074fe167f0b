using System.IO;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// A file-system item that cannot be trusted.
/// </summary>
public sealed class WuUntrustedFileException(string message) : IOException(message);
