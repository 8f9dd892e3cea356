/*
 * Installs the client from an archive embedded as a resource, alongside a detached signature.
 * Every entry point first verifies that signature. It then checks each entry's path, size and
 * layout before anything is written. Prepare extracts a missing client through a staging folder,
 * then compares every archived file by SHA-256 with the file on disk and rewrites only those that
 * differ. Files that are not in the archive, such as user settings, are left alone.
 */
using Lorvitor.Updates;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Lorvitor.Setup;

internal static class InstallPackage
{
	internal const string InstallLocation = "LORVITOR/LorvitorScopeStandalone";
	/// <summary>
	/// ListFiles enforces both limits before any extraction: the entry count, and the sum of
	/// declared uncompressed sizes.
	/// </summary>
	private const int MaxArchiveFiles = 2048;
	private const long MaxExpansion = 256L * 1024 * 1024;
	private const string ArchiveName = "LorvitorScope-Protected.zip";
	private const string ClientFolder = "LorvitorScope";
	private const string Executable = ClientFolder + "/LorvitorScope.exe";

	private static void Extract(ZipArchiveEntry entry, string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		using var input = entry.Open();
		// CreateNew fails instead of overwriting; callers pass paths in a fresh staging folder or
		// GUID-named paths.
		using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
		var buffer = new byte[64 * 1024];
		long written = 0;
		int count;
		while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
		{
			written += count;
			// The count is checked before the write, so data that outgrows the declared Length
			// stops before the extra bytes reach disk. The check after the loop catches data that
			// is shorter than declared.
			if (written > entry.Length)
			{
				throw new InvalidDataException("An archive entry exceeds its expected size.");
			}
			output.Write(buffer, 0, count);
		}
		if (written != entry.Length)
		{
			throw new InvalidDataException("An archive entry is incomplete.");
		}
	}

	private static Dictionary<string, ZipArchiveEntry> ListFiles(ZipArchive archive)
	{
		if (archive.Entries.Count > MaxArchiveFiles)
		{
			throw new InvalidDataException("Too many client files.");
		}
		// Keys compare ignoring case, so "a/X.dll" and "a/x.dll" count as a duplicate and are
		// rejected.
		var result = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
		long total = 0;
		foreach (var entry in archive.Entries)
		{
			var path = entry.FullName.Replace('\\', '/');
			// Rejects empty segments (from a leading '/' or '//'), segments ending in a dot or
			// space (which covers "." and ".."), invalid file-name characters and device names.
			// Also rejects entries whose Unix mode, held in the high 16 bits of the external
			// attributes, marks a symbolic link.
			if (path.TrimEnd('/').Split('/').Any(segment =>
					segment.Length == 0
					|| segment.EndsWith('.')
					|| segment.EndsWith(' ')
					|| segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
					|| IsReservedName(segment))
				|| (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
			{
				throw new InvalidDataException("A client path is unsafe.");
			}
			// Directory entries end in '/'; they are validated but not returned or counted.
			if (!path.EndsWith('/'))
			{
				if (entry.Length > ClientUpdate.MaxFileSize || !result.TryAdd(path, entry))
				{
					throw new InvalidDataException("A client entry is invalid or duplicated.");
				}
				total += entry.Length;
				if (total > MaxExpansion)
				{
					throw new InvalidDataException("The client package is too large.");
				}
			}
		}

		return result;
	}

	private static bool IsReservedName(string segment)
	{
		// Only text before the first dot counts, trimmed at the end, so "nul .txt" becomes "NUL"
		// and is reserved.
		var reserved = segment.Split('.')[0].TrimEnd().ToUpperInvariant();
		return reserved is "CON" or "PRN" or "AUX" or "NUL"
			or "CONIN$" or "CONOUT$"
			|| reserved.Length == 4
				&& (reserved.StartsWith("COM", StringComparison.Ordinal) || reserved.StartsWith("LPT", StringComparison.Ordinal))
				&& (char.IsAsciiDigit(reserved[3]) || reserved[3] is '\u00B2' or '\u00B3' or '\u00B9');
	}

	private static ZipArchive OpenPackage()
		=> new(OpenResource("Lorvitor.Setup.Client.zip"), ZipArchiveMode.Read);

	private static Stream OpenResource(string name)
		=> typeof(InstallPackage).Assembly.GetManifestResourceStream(name)
			?? throw new InvalidOperationException("Missing installer resource " + name + ".");

	public static void VerifyEmbeddedPackage()
	{
		using var archive = OpenVerifiedStandaloneArchive();
		StandaloneFiles(archive);
	}

	public static string Prepare(string installRoot)
	{
		installRoot = Path.GetFullPath(installRoot);
		using var archive = OpenVerifiedStandaloneArchive();
		var expected = StandaloneFiles(archive);
		Directory.CreateDirectory(installRoot);
		// Held with FileShare.None until Prepare returns, so a concurrent Prepare on the same root
		// fails to open it.
		using var installLock = new FileStream(
			ClientUpdate.SafePath(installRoot, "setup.lock"),
			FileMode.OpenOrCreate,
			FileAccess.ReadWrite,
			FileShare.None);
		var client = ClientUpdate.SafePath(installRoot, ClientFolder);
		if (!Directory.Exists(client))
		{
			// Only the finished client folder is moved to its final name, so an interrupted
			// extraction never leaves a partial folder that the existence check above would
			// accept.
			var staging = ClientUpdate.SafePath(installRoot, "install-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(staging);
			try
			{
				foreach (var (path, entry) in expected)
				{
					Extract(entry, ClientUpdate.SafePath(staging, path));
				}
				Directory.Move(ClientUpdate.SafePath(staging, ClientFolder), client);
			}
			finally
			{
				Directory.Delete(staging, true);
			}
		}
		// This also runs after a fresh extraction; every hash then matches and nothing is
		// rewritten.
		foreach (var (path, entry) in expected)
		{
			RepairFile(installRoot, path, entry);
		}

		return ClientUpdate.SafePath(installRoot, Executable);
	}

	private static void RepairFile(string root, string path, ZipArchiveEntry entry)
	{
		var destination = ClientUpdate.SafePath(root, path);
		using var expected = entry.Open();
		var expectedHash = SHA256.HashData(expected);
		if (File.Exists(destination))
		{
			using var current = File.OpenRead(destination);
			// Length is compared first, so a file of the wrong size is never hashed.
			if (current.Length == entry.Length
				&& SHA256.HashData(current).AsSpan().SequenceEqual(expectedHash))
			{
				return;
			}
		}
		// The new content goes to a GUID-named file first, so a failed extraction leaves the
		// destination untouched.
		var temp = ClientUpdate.SafePath(root, "repair-" + Guid.NewGuid().ToString("N"));
		try
		{
			Extract(entry, temp);
			Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			File.Move(temp, destination, true);
		}
		finally
		{
			File.Delete(temp);
		}
	}

	/// <summary>
	/// Self-test in a temp folder. It damages a DLL, deletes the executable and adds a settings
	/// file. A second Prepare must restore both files and keep the settings. It expects the archive
	/// to contain LorvitorScope.Overlay.dll.
	/// </summary>
	internal static void VerifyStandaloneInstallation()
	{
		var root = Directory.CreateTempSubdirectory("noxscope-setup-check-").FullName;
		try
		{
			var executable = Prepare(root);
			var userFile = ClientUpdate.SafePath(root, ClientFolder + "/lorvitor-ui.json");
			var damagedFile = ClientUpdate.SafePath(root, ClientFolder + "/LorvitorScope.Overlay.dll");
			var expected = File.ReadAllBytes(damagedFile);
			File.WriteAllText(userFile, "{}");
			File.WriteAllText(damagedFile, "damaged");
			File.Delete(executable);
			if (Prepare(root) != executable
				|| !File.Exists(executable)
				|| !File.ReadAllBytes(damagedFile).SequenceEqual(expected)
				|| File.ReadAllText(userFile) != "{}")
			{
				throw new InvalidDataException("Setup did not repair the client and preserve the user's settings.");
			}
		}
		finally
		{
			Directory.Delete(root, true);
		}
	}

	private static Dictionary<string, ZipArchiveEntry> StandaloneFiles(ZipArchive archive)
	{
		var files = ListFiles(archive);
		// The prefix check is case-sensitive, which lets Prepare move that one folder out of
		// staging. ContainsKey uses the dictionary's case-insensitive comparer.
		if (!files.ContainsKey(Executable) || files.Keys.Any(path => !path.StartsWith(ClientFolder + "/", StringComparison.Ordinal)))
		{
			throw new InvalidDataException("The standalone archive has an invalid layout.");
		}
		return files;
	}

	private static ZipArchive OpenVerifiedStandaloneArchive()
	{
		// The signature is checked over a first read of the resource. The archive is then opened
		// on a fresh stream, because hashing consumed this one.
		using (var package = OpenResource("Lorvitor.Setup.Client.zip"))
		using (var signature = OpenResource("Lorvitor.Setup.Client.sig"))
		{
			ArtifactSignature.Verify(package, ArchiveName, signature);
		}
		return OpenPackage();
	}
}
