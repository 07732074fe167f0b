namespace Patch.Management.BackupConsole;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Copies a recovery code and erases it from the clipboard after a minute. Nobody else's content is touched.
/// </summary>
/// <remarks>
/// Three format markers keep the text away from clipboard monitors, out of the history and off the cloud clipboard. Clearing
/// compares a SHA-256 digest: the guard keeps only the digest of the text it hands over, never the text itself.
/// </remarks>
internal static class ClipboardGuard
{
	public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);

	private static byte[]? _hash;
	private static DispatcherTimer? _timer;

	public static bool Copy(string secret)
	{
		var data = new DataObject();
		data.SetData(DataFormats.UnicodeText, secret);
		// The first marker is a DWORD 1; the two after it are DWORD 0, which denies history and
		// cloud upload.
		data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream([1, 0, 0, 0]));
		data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
		data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
		try
		{
			// The second argument keeps the data on the clipboard after this process exits, which
			// is why a digest check is needed later.
			Clipboard.SetDataObject(data, true);
		}
		catch (ExternalException)
		{
			// On failure the digest and timer of an earlier copy stay as they were.
			return false;
		}
		_hash = Hash(secret);
		// A new copy restarts the full minute; the previous timer never fires.
		_timer?.Stop();
		_timer = new DispatcherTimer { Interval = Lifetime };
		_timer.Tick += (_, _) => Clear();
		_timer.Start();
		return true;
	}

	/// <summary>Empties the clipboard only while it still holds the text the guard put there.</summary>
	public static void Clear()
	{
		_timer?.Stop();
		_timer = null;
		if (_hash is null)
			return;
		try
		{
			// Only the digest is compared, so text copied by another program in the meantime stays
			// on the clipboard.
			if (Clipboard.ContainsText() && CryptographicOperations.FixedTimeEquals(Hash(Clipboard.GetText()), _hash))
				Clipboard.Clear();
		}
		catch (ExternalException)
		{
			// Another program holds the clipboard.
		}
		// The digest is dropped even when clearing failed, so a later Clear does nothing.
		_hash = null;
	}

	private static byte[] Hash(string? text) => SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
}
