/*
 * Downloads and applies signed updates to an installed application folder. Verify checks a
 * manifest's signature and then its file list against the IsManaged allow-list. Download stores
 * each gzip-compressed file in a staging area under its hash. Apply backs up the files it will
 * change, writes a journal, installs the staged copies and writes the version file last. Recover
 * uses the journal to roll back any update whose version was not recorded; Apply calls it both
 * before and after installing.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lorvitor.Updates;

internal static class ClientUpdate
{
	internal const string VersionFile = "lorvitor-release.version";
	internal const string ManifestFile = "latest.json";
	internal const long MaxFileSize = 128L * 1024 * 1024;
	internal const int MaxManifestSize = 512 * 1024;
	internal const string Feed = "https://lorvitor-updates.example/updates/";
	internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	internal static readonly string[] HelperFiles =
	[
		"Lorvitor.Update.exe",
		"Lorvitor.Update.dll",
		"Lorvitor.Update.deps.json",
		"Lorvitor.Update.runtimeconfig.json"
	];
	/// <summary>
	/// A redirect answer is not followed, and EnsureSuccessStatusCode rejects it as a non-2xx
	/// status.
	/// </summary>
	private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
	{
		Timeout = TimeSpan.FromSeconds(30)
	};

	/// <summary>
	/// Allow-list of paths an update may write. Paths are '/'-separated and relative. Every segment
	/// must start with an ASCII letter or digit, so ".", ".." and ".lorvitor-update" are never managed.
	/// </summary>
	internal static bool IsManaged(string? path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return false;
		}

		var parts = path.Split('/');
		// Each segment must start with an ASCII letter or digit, use only the listed characters,
		// end in neither a dot nor a space, and have no device name before its first dot.
		// "Radar.deps.json" passes; "con.dll" and "a/../b" fail.
		if (parts.Any(part => part.Length == 0
			|| !char.IsAsciiLetterOrDigit(part[0])
			|| part.EndsWith('.')
			|| part.EndsWith(' ')
			|| part.Any(c => !char.IsAsciiLetterOrDigit(c)
				&& c is not (' ' or '-' or '_' or '.' or '(' or ')'))
			|| ReservedWindowsName(part.Split('.')[0])))
		{
			return false;
		}
		// At the top level only LORVITOR.exe and files ending .dll, .deps.json or
		// .runtimeconfig.json (any case) qualify. Deeper paths must match one of the fixed shapes
		// below.
		if (parts.Length == 1)
		{
			return path == "LORVITOR.exe"
				|| path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
				|| path.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase)
				|| path.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase);
		}

		return parts.Length == 2
			&& parts[0] == "Update"
			&& HelperFiles.Contains(parts[1])
			|| path is
				"Plugins/Compiled/Beasts/Beasts.dll"
				or "Plugins/Compiled/Radar/Radar.dll"
				or "Plugins/Compiled/Radar/Radar.deps.json"
				or "Plugins/Compiled/Radar/targets.json"
				or "Plugins/Compiled/MinimapIcons/MinimapIcons.dll"
				or "Plugins/Compiled/MinimapIcons/MinimapIcons.deps.json"
				or "Plugins/Compiled/MinimapIcons/config/ignored_entities.txt"
				or "Plugins/Compiled/MinimapIcons/config/mod_alerts.txt"
			|| parts.Length == 3
				&& parts[0] == "Data"
				&& parts[1] == "StatDescriptions"
				&& parts[2].EndsWith(".json", StringComparison.OrdinalIgnoreCase)
			|| parts.Length == 2
				&& parts[0] == "fonts"
				&& Path.GetExtension(path) is ".otf" or ".ttf"
			|| parts.Length == 2
				&& parts[0] == "textures"
				&& Path.GetExtension(path) is ".png" or ".ico";
	}

	private static bool ReservedWindowsName(string name)
	{
		name = name.TrimEnd().ToUpperInvariant();
		return name is "CON" or "NUL" or "AUX" or "PRN"
			|| name.Length == 4
				&& (name.StartsWith("COM") || name.StartsWith("LPT"))
				&& char.IsAsciiDigit(name[^1]);
	}

	internal static string SafePath(string root, string relative)
	{
		// The root and every prefix are checked, so a link anywhere on the way aborts the call.
		// Components that do not exist yet pass, because they cannot be links.
		var current = root;
		RejectLink(current);
		foreach (var part in relative.Split('/'))
		{
			current = Path.Combine(current, part);
			RejectLink(current);
		}

		return current;
	}

	private static void RejectLink(string path)
	{
		try
		{
			if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
			{
				throw new IOException("The update folder contains a junction or symbolic link.");
			}
		}
		catch (FileNotFoundException)
		{
		}
		catch (DirectoryNotFoundException)
		{
		}
	}

	internal static FileStream Lock(string root)
	{
		var path = SafePath(root, ".lorvitor-update/installation.lock");
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// The lock lasts while the returned stream stays open; disposing the stream releases it.
		return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
	}

	internal static bool HasPendingRecovery(string root)
		=> File.Exists(SafePath(root, ".lorvitor-update/journal.json"));

	internal static int Version(string root)
		=> int.Parse(File.ReadAllText(SafePath(root, VersionFile)), NumberStyles.None, CultureInfo.InvariantCulture);

	internal static UpdateRelease Verify(byte[] envelope, string publicKey)
	{
		if (envelope.Length > MaxManifestSize)
		{
			throw new InvalidDataException("Update manifest is too large.");
		}
		var signed = JsonSerializer.Deserialize<SignedRelease>(envelope, Json) ?? throw new InvalidDataException("Empty manifest.");
		var payload = Convert.FromBase64String(signed.Payload);
		using var key = ECDsa.Create();
		key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
		// The signature covers the raw payload bytes and is checked before the payload is parsed.
		if (!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
		{
			throw new CryptographicException("Invalid update signature.");
		}
		var release = JsonSerializer.Deserialize<UpdateRelease>(payload, Json) ?? throw new InvalidDataException("Empty release.");
		// Hashes must be 64 lowercase hex characters, because Matches compares them ordinally with
		// the lowercase output of Hash. Paths must also be unique ignoring case.
		if (release.Version <= 0
			|| release.Files == null
			|| release.Files.Length == 0
			|| release.Files.Length > 512
			|| release.Files.Any(file => file == null
				|| !IsManaged(file.Path)
				|| file.Size < 0
				|| file.Size > MaxFileSize
				|| file.Sha256?.Length != 64
				|| !file.Sha256.All(char.IsAsciiHexDigitLower))
			|| release.Files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()
				!= release.Files.Length)
		{
			throw new InvalidDataException("Invalid release file list.");
		}

		return release;
	}

	internal static async Task<byte[]> FetchManifest(Uri feed, CancellationToken token, HttpClient? client = null)
	{
		using var response = await (client ?? Http).GetAsync(new Uri(feed, ManifestFile), HttpCompletionOption.ResponseHeadersRead, token);
		response.EnsureSuccessStatusCode();
		await using var stream = await response.Content.ReadAsStreamAsync(token);
		// The buffer holds one byte more than the limit. A body of MaxManifestSize + 1 bytes or
		// more fills it, so count exceeds the limit and the call throws. A shorter body stops at
		// end of stream.
		var buffer = new byte[MaxManifestSize + 1];
		var count = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, token);
		if (count > MaxManifestSize)
		{
			throw new InvalidDataException("Update manifest is too large.");
		}

		return buffer[..count];
	}

	internal static string Hash(string path)
	{
		using var stream = File.OpenRead(path);
		return Convert.ToHexStringLower(SHA256.HashData(stream));
	}

	internal static bool Matches(string path, UpdateFile file)
	{
		var info = new FileInfo(path);
		return info.Exists
			&& info.Length == file.Size
			&& Hash(path) == file.Sha256;
	}

	internal static string Staged(string root, string hash)
		=> SafePath(root, $".lorvitor-update/files/{hash}");

	internal static async Task Download(Uri feed, string root, UpdateFile file, CancellationToken token, HttpClient? client = null)
	{
		var path = Staged(root, file.Sha256);
		// Staged copies are named by hash, so a copy left by an earlier run is reused.
		if (Matches(path, file))
		{
			return;
		}

		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var temp = Staged(root, file.Sha256 + ".part");
		using var response = await (client ?? Http).GetAsync(new Uri(feed, "files/" + file.Sha256 + ".gz"), HttpCompletionOption.ResponseHeadersRead, token);
		response.EnsureSuccessStatusCode();
		using var input = await response.Content.ReadAsStreamAsync(token);
		using var gzip = new GZipStream(input, CompressionMode.Decompress);
		await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
		{
			var buffer = new byte[64 * 1024];
			long total = 0;
			int count;
			while ((count = await gzip.ReadAsync(buffer, token)) != 0)
			{
				total += count;
				// The decompressed total is capped at the signed size while streaming. Matches
				// afterwards catches short data and wrong content.
				if (total > file.Size)
				{
					throw new InvalidDataException("Download exceeds the signed file size.");
				}
				await output.WriteAsync(buffer.AsMemory(0, count), token);
			}
		}
		if (!Matches(temp, file))
		{
			throw new CryptographicException("Update file hash does not match.");
		}
		File.Move(temp, path, true);
	}

	internal static void AtomicText(string root, string relative, string value)
	{
		var temp = SafePath(root, relative + ".tmp");
		// The value is written beside the target and moved over it, so an interrupted write leaves
		// the target unchanged.
		File.WriteAllText(temp, value);
		File.Move(temp, SafePath(root, relative), true);
	}

	internal static bool Apply(string root, UpdateRelease release)
	{
		if (release.Files.Any(file => !IsManaged(file.Path)))
		{
			throw new InvalidDataException("An update may only replace managed application files.");
		}
		// A journal left by an interrupted update is resolved first, so the version comparison
		// sees a consistent folder.
		Recover(root);
		if (release.Version <= Version(root))
		{
			return false;
		}
		// Only files that differ on disk are touched, and each must have a matching staged copy
		// before anything is changed.
		var changed = release.Files.Where(file => !Matches(SafePath(root, file.Path), file)).ToArray();
		foreach (var file in changed)
		{
			if (!Matches(Staged(root, file.Sha256), file))
			{
				throw new InvalidDataException("Update file was not verified.");
			}
		}
		var journal = new UpdateJournal(
			release.Version,
			[.. changed.Select(file => new UpdateChange(file.Path, File.Exists(SafePath(root, file.Path))))]);
		// Backups are made before the journal exists. If the process stops here, there is no
		// journal and no file has been replaced yet.
		foreach (var change in journal.Files.Where(file => file.Existed))
		{
			var backup = SafePath(root, ".lorvitor-update/backup/" + change.Path);
			Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
			File.Copy(SafePath(root, change.Path), backup, true);
		}
		AtomicText(root, ".lorvitor-update/journal.json", JsonSerializer.Serialize(journal, Json));
		try
		{
			foreach (var file in changed)
			{
				InstallFile(root, Staged(root, file.Sha256), SafePath(root, file.Path));
			}
			// The version file is written last. Recover treats a journal whose version is above
			// the stored version as unfinished.
			AtomicText(root, VersionFile, release.Version.ToString(CultureInfo.InvariantCulture));
		}
		finally
		{
			// After success the stored version equals the journal's, so this call only deletes the
			// journal. After a failure it restores the previous files.
			Recover(root);
		}

		return true;
	}

	private static void InstallFile(string root, string source, string destination)
	{
		// The source is copied to a scratch file and then moved, so the staged copy or backup
		// stays available for a later retry.
		var replace = SafePath(root, ".lorvitor-update/replace");
		File.Copy(source, replace, true);
		Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
		File.Move(replace, destination, true);
	}

	internal static void Recover(string root)
	{
		var journalPath = SafePath(root, ".lorvitor-update/journal.json");
		if (!File.Exists(journalPath))
		{
			return;
		}
		var journal = JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(journalPath), Json)
			?? throw new InvalidDataException("Empty update journal.");
		if (journal.Files.Any(file => !IsManaged(file.Path)))
		{
			throw new InvalidDataException("Invalid backup path.");
		}
		if (Version(root) < journal.Version)
		{
			foreach (var change in journal.Files)
			{
				var destination = SafePath(root, change.Path);
				var backup = SafePath(root, ".lorvitor-update/backup/" + change.Path);
				if (change.Existed && !File.Exists(backup))
				{
					throw new IOException("Update backup is missing.");
				}
				// A file is reinstalled only when it is missing or differs from its backup, so
				// repeating Recover rewrites nothing already restored.
				if (change.Existed && (!File.Exists(destination) || Hash(destination) != Hash(backup)))
				{
					InstallFile(root, backup, destination);
				}
				// Files the update created are deleted; File.Delete does nothing for an absent
				// path.
				if (!change.Existed)
				{
					File.Delete(destination);
				}
			}
		}
		// The journal is removed only after every path has been handled, so an exception above
		// leaves it in place for the next Recover.
		File.Delete(journalPath);
	}
}
