/*
 * Tests of the client updater against feeds built by ReleaseTool and served from a folder over
 * loopback HTTP. They run Program.Main end to end and check manifest signing and validation. They
 * also cover the IsManaged path rules, the size and hash limits on fetched data, rollback of a
 * failed Apply, recovery from an interrupted update's journal, the folder lock and version file
 * parsing.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorvitor.Release;
using Lorvitor.Updates;

namespace Lorvitor.Tests;

public sealed class UpdateTests
{
	/// <summary>
	/// Serves a folder over HTTP on 127.0.0.1, as the update feed is served.
	/// </summary>
	private static HttpListener Serve(string folder, out Uri feed)
	{
		// Binding port 0 makes the system pick a free port, which is read, released and reused for
		// the HttpListener prefix.
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		feed = new Uri($"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/");
		free.Stop();
		var listener = new HttpListener();
		listener.Prefixes.Add(feed.ToString());
		listener.Start();
		// Serves requests until the listener stops. The URL path maps to a file under folder,
		// anything missing gets 404, and Close ends each response.
		_ = Task.Run(async () =>
		{
			while (listener.IsListening)
			{
				var context = await listener.GetContextAsync();
				var path = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
				if (File.Exists(path))
				{
					await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
				}
				else
				{
					context.Response.StatusCode = 404;
				}
				context.Response.Close();
			}
		});
		return listener;
	}

	private static void Write(string root, string path, string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
		File.WriteAllText(Path.Combine(root, path), text);
	}

	private static UpdateFile Describe(string path, string text)
		=> new(path, text.Length, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))));

	/// <summary>
	/// Puts the content where Download stages it, so Apply can use it without a feed.
	/// </summary>
	private static UpdateFile Stage(string root, string path, string text)
	{
		var file = Describe(path, text);
		Directory.CreateDirectory(Path.GetDirectoryName(ClientUpdate.Staged(root, file.Sha256))!);
		File.WriteAllText(ClientUpdate.Staged(root, file.Sha256), text);
		return file;
	}

	/// <summary>
	/// The state before an update of textures/map.png from "old" that added textures/icon.png.
	/// </summary>
	private static void AssertRestored(string root)
	{
		Assert.Equal("old", File.ReadAllText(Path.Combine(root, "textures/map.png")));
		Assert.False(File.Exists(Path.Combine(root, "textures/icon.png")));
		Assert.False(ClientUpdate.HasPendingRecovery(root));
	}

	[Fact]
	public async Task UpdaterInstallsANewerReleaseFromTheFeed()
	{
		using var temp = new TempFolder();
		var root = Path.Combine(temp.Root, "client");
		Write(root, ClientUpdate.VersionFile, "1");
		Write(root, "textures/map.png", "old");
		var release = Path.Combine(temp.Root, "release");
		Write(release, "textures/map.png", "changed");
		Write(release, "Plugins/Compiled/Radar/targets.json", "[]");
		// The feed is version 2 over an install at version 1, with one changed file and one new
		// file.
		ReleaseTool.Feed(release, 2, Path.Combine(temp.Root, "feed"));
		using var server = Serve(Path.Combine(temp.Root, "feed"), out var feed);
		var output = new StringWriter();
		Console.SetOut(output);

		Assert.Equal(0, await Program.Main([root, feed.ToString()]));
		Assert.Equal("changed", File.ReadAllText(Path.Combine(root, "textures/map.png")));
		Assert.Equal("[]", File.ReadAllText(Path.Combine(root, "Plugins/Compiled/Radar/targets.json")));
		Assert.Equal(2, ClientUpdate.Version(root));
		// A second run against the same feed finds 2 not newer than 2, returns 0 and reports up to
		// date.
		Assert.Equal(0, await Program.Main([root, feed.ToString()]));
		Assert.EndsWith("up to date." + Environment.NewLine, output.ToString());
	}

	[Fact]
	public void VerifyRefusesInvalidManifests()
	{
		using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
		var file = Describe("textures/map.png", "map");

		Assert.Equal(file, Assert.Single(ClientUpdate.Verify(ReleaseTool.Envelope(new(1, [file]), key), publicKey).Files));
		Assert.Throws<CryptographicException>(() => ClientUpdate.Verify(ReleaseTool.Envelope(new(1, [file]), other), publicKey));
		// Input one byte longer than MaxManifestSize is refused.
		Assert.Throws<InvalidDataException>(() => ClientUpdate.Verify(new byte[ClientUpdate.MaxManifestSize + 1], publicKey));
		// Each release is signed with the right key but breaks a rule: version 0, no files, a
		// parent segment, an upper-case or 63-character hash, or two paths equal but for case.
		UpdateRelease[] invalid =
		[
			new(0, [file]),
			new(1, []),
			new(1, [file with { Path = "textures/../map.png" }]),
			new(1, [file with { Sha256 = file.Sha256.ToUpperInvariant() }]),
			new(1, [file with { Sha256 = file.Sha256[1..] }]),
			new(1, [file, file with { Path = "textures/MAP.png" }]),
		];
		foreach (var release in invalid)
		{
			Assert.Throws<InvalidDataException>(() => ClientUpdate.Verify(ReleaseTool.Envelope(release, key), publicKey));
		}
	}

	[Fact]
	public void IsManagedAllowsOnlyApplicationFiles()
	{
		string[] allowed =
		[
			"LORVITOR.exe", "Core.dll", "Core.deps.json", "Update/Lorvitor.Update.exe",
			"Plugins/Compiled/Radar/targets.json", "Data/StatDescriptions/stats.json", "fonts/Main (2).ttf", "textures/map.png"
		];
		// textures/sub/map.png and textures\map.png show that only one folder level and forward
		// slashes pass. The folder that holds the update journal is refused.
		string?[] refused =
		[
			null, "", "Other.exe", "../Core.dll", ".lorvitor-update/journal.json", "Core.dll.", "Core.dll ", "CON.dll",
			"COM1.dll", "LPT9.dll", "Update/Other.exe", "Plugins/Compiled/Radar/other.json", "textures/map.jpg",
			"textures/sub/map.png", "textures//map.png", "textures\\map.png", "fonts/$.ttf"
		];
		Assert.All(allowed, path => Assert.True(ClientUpdate.IsManaged(path), path));
		Assert.All(refused, path => Assert.False(ClientUpdate.IsManaged(path), path));
	}

	[Fact]
	public async Task FetchAndDownloadKeepToTheSignedLimits()
	{
		using var temp = new TempFolder();
		var root = Path.Combine(temp.Root, "client");
		var folder = Path.Combine(temp.Root, "feed");
		Write(folder, ClientUpdate.ManifestFile, new string('x', ClientUpdate.MaxManifestSize));
		using var server = Serve(folder, out var feed);

		// Exactly MaxManifestSize bytes are accepted, and one more byte is refused.
		Assert.Equal(ClientUpdate.MaxManifestSize, (await ClientUpdate.FetchManifest(feed, default)).Length);
		Write(folder, ClientUpdate.ManifestFile, new string('x', ClientUpdate.MaxManifestSize + 1));
		await Assert.ThrowsAsync<InvalidDataException>(() => ClientUpdate.FetchManifest(feed, default));

		var file = Describe("textures/map.png", "map");
		Directory.CreateDirectory(Path.Combine(folder, "files"));
		// Files are fetched as files/<sha256>.gz and decompressed. Four bytes where three are
		// signed give InvalidDataException, and three wrong bytes give CryptographicException.
		// Neither case leaves a staged file.
		foreach (var (text, problem) in new[] { ("map!", typeof(InvalidDataException)), ("pam", typeof(CryptographicException)) })
		{
			using (var gzip = new GZipStream(File.Create(Path.Combine(folder, "files", file.Sha256 + ".gz")), CompressionMode.Compress))
			{
				gzip.Write(Encoding.UTF8.GetBytes(text));
			}
			await Assert.ThrowsAsync(problem, () => ClientUpdate.Download(feed, root, file, default));
			Assert.False(File.Exists(ClientUpdate.Staged(root, file.Sha256)));
		}

		Stage(root, file.Path, "map");
		server.Stop();
		// With the right content already staged, Download succeeds even with the server stopped.
		await ClientUpdate.Download(feed, root, file, default);
	}

	[Fact]
	public void ApplyRefusesOldOrUnstagedReleasesAndRollsBackAFailure()
	{
		using var temp = new TempFolder();
		var root = temp.Root;
		Write(root, ClientUpdate.VersionFile, "1");
		Write(root, "textures/map.png", "old");

		// A release not newer than the installed version returns false. A newer one whose files
		// are not staged throws.
		Assert.False(ClientUpdate.Apply(root, new(1, [Describe("textures/map.png", "new")])));
		Assert.Throws<InvalidDataException>(() => ClientUpdate.Apply(root, new(2, [Describe("textures/map.png", "new")])));
		// A folder at VersionFile plus .tmp makes Apply throw. The replaced map.png and the added
		// icon.png must then be undone, and version 1 kept.
		Directory.CreateDirectory(Path.Combine(root, ClientUpdate.VersionFile + ".tmp"));
		UpdateRelease release = new(2, [Stage(root, "textures/map.png", "new"), Stage(root, "textures/icon.png", "icon")]);
		Assert.ThrowsAny<Exception>(() => ClientUpdate.Apply(root, release));
		AssertRestored(root);
		Assert.Equal(1, ClientUpdate.Version(root));
	}

	[Fact]
	public void RecoverRestoresTheFilesOfAnInterruptedUpdate()
	{
		using var temp = new TempFolder();
		var root = temp.Root;
		Write(root, ClientUpdate.VersionFile, "1");
		Write(root, "textures/map.png", "new");
		Write(root, ".lorvitor-update/backup/textures/map.png", "old");
		Write(root, "textures/icon.png", "icon");
		// The state of an update stopped after swapping files. map.png, flagged true, has its old
		// copy in the backup folder. icon.png, flagged false, was added and must be removed.
		UpdateJournal journal = new(2, [new("textures/map.png", true), new("textures/icon.png", false)]);
		Write(root, ".lorvitor-update/journal.json", JsonSerializer.Serialize(journal, ClientUpdate.Json));

		Assert.True(ClientUpdate.HasPendingRecovery(root));
		ClientUpdate.Recover(root);
		AssertRestored(root);
	}

	[Fact]
	public void InstallFolderRefusesASecondLockAndAVersionWithANewline()
	{
		using var temp = new TempFolder();
		using (ClientUpdate.Lock(temp.Root))
		{
			// A second Lock on the same folder throws while the first is held.
			Assert.Throws<IOException>(() => ClientUpdate.Lock(temp.Root));
		}
		// A trailing newline in the version file is not tolerated.
		Write(temp.Root, ClientUpdate.VersionFile, "2\n");
		Assert.Throws<FormatException>(() => ClientUpdate.Version(temp.Root));
	}
}
