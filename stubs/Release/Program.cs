// Stand-in for the maker's release signing: it packs the Setup's client package and writes update
// feeds, and signs both with the development key stubs/release-key.pem.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Lorvitor.Updates;

namespace Lorvitor.Release;

internal static class ReleaseTool
{
	private static int Main(string[] args)
	{
		switch (args)
		{
			case ["package", var client, var setup]:
				Package(client, setup);
				return 0;
			case ["feed", var release, var version, var feed]:
				Feed(release, int.Parse(version, NumberStyles.None, CultureInfo.InvariantCulture), feed);
				return 0;
			default:
				Console.Error.WriteLine("Usage: Lorvitor.Release package <client folder> <setup folder>");
				Console.Error.WriteLine("       Lorvitor.Release feed <release folder> <release number> <feed folder>");
				return 2;
		}
	}

	internal static ECDsa Key()
	{
		var key = ECDsa.Create();
		using var pem = new StreamReader(typeof(ReleaseTool).Assembly.GetManifestResourceStream("release-key.pem")!);
		key.ImportFromPem(pem.ReadToEnd());
		return key;
	}

	/// <summary>
	/// Writes Client.zip, with every client file under LorvitorScope/, a blank overlay placeholder
	/// and release 1, and Client.sig, its signature as the Setup checks it.
	/// </summary>
	private static void Package(string client, string setup)
	{
		var zipPath = Path.Combine(setup, "Client.zip");
		File.Delete(zipPath);
		using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
		{
			foreach (var file in Directory.GetFiles(client, "*", SearchOption.AllDirectories))
			{
				archive.CreateEntryFromFile(file, "LorvitorScope/" + Path.GetRelativePath(client, file).Replace('\\', '/'));
			}
			archive.CreateEntry("LorvitorScope/LorvitorScope.Overlay.dll");
			using var version = new StreamWriter(archive.CreateEntry("LorvitorScope/" + ClientUpdate.VersionFile).Open());
			version.Write("1");
		}
		using var key = Key();
		using var zip = File.OpenRead(zipPath);
		var payload = ArtifactSignature.Payload(zip, "LorvitorScope-Protected.zip");
		File.WriteAllBytes(Path.Combine(setup, "Client.sig"), key.SignData(payload, HashAlgorithmName.SHA256));
	}

	/// <summary>
	/// Writes latest.json for every file of the release folder, and each file gzipped under
	/// files/ by its SHA-256.
	/// </summary>
	internal static void Feed(string release, int version, string feed)
	{
		Directory.CreateDirectory(Path.Combine(feed, "files"));
		var files = new List<UpdateFile>();
		foreach (var path in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
		{
			var hash = ClientUpdate.Hash(path);
			files.Add(new UpdateFile(Path.GetRelativePath(release, path).Replace('\\', '/'), new FileInfo(path).Length, hash));
			using var input = File.OpenRead(path);
			using var output = new GZipStream(File.Create(Path.Combine(feed, "files", hash + ".gz")), CompressionLevel.Optimal);
			input.CopyTo(output);
		}
		using var key = Key();
		File.WriteAllBytes(Path.Combine(feed, ClientUpdate.ManifestFile), Envelope(new UpdateRelease(version, [.. files]), key));
	}

	internal static byte[] Envelope(UpdateRelease release, ECDsa key)
	{
		var payload = JsonSerializer.SerializeToUtf8Bytes(release, ClientUpdate.Json);
		var signature = key.SignData(payload, HashAlgorithmName.SHA256);
		return JsonSerializer.SerializeToUtf8Bytes(
			new SignedRelease(Convert.ToBase64String(payload), Convert.ToBase64String(signature)),
			ClientUpdate.Json);
	}
}
