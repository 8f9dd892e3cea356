/*
 * Tests of the setup assembly, reached only through the extern alias setup. They check the
 * embedded Client.zip and Client.sig resources, that Prepare extracts every archived file byte for
 * byte and refuses a linked root, that signature checks reject any change, and that
 * StandaloneFiles, called by reflection, refuses unsafe entry names and layouts.
 */
extern alias setup;

using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using setup::Lorvitor.Setup;
using setup::Lorvitor.Updates;

namespace Lorvitor.Tests;

public sealed class SetupTests
{
	private const string ArchiveName = "LorvitorScope-Protected.zip";

	private static byte[] Resource(string name)
	{
		// Resource names carry the Lorvitor.Setup. prefix. A missing resource gives a null stream,
		// so the test fails at stream.Length.
		using var stream = typeof(InstallPackage).Assembly.GetManifestResourceStream("Lorvitor.Setup." + name)!;
		var bytes = new byte[stream.Length];
		stream.ReadExactly(bytes);
		return bytes;
	}

	[Fact]
	public void VerifyPackagePassesOnTheShippedPackage()
	{
		InstallPackage.VerifyEmbeddedPackage();
		InstallPackage.VerifyStandaloneInstallation();
	}

	[Fact]
	public void PrepareInstallsEveryPackagedFile()
	{
		using var temp = new TempFolder();
		var root = Path.Combine(temp.Root, "new");

		Assert.Equal(Path.Combine(root, "LorvitorScope", "LorvitorScope.exe"), InstallPackage.Prepare(root));
		using var archive = new ZipArchive(new MemoryStream(Resource("Client.zip")));
		foreach (var entry in archive.Entries)
		{
			using var expected = new MemoryStream();
			entry.Open().CopyTo(expected);
			Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(root, entry.FullName)));
		}
	}

	[Fact]
	public void PrepareRefusesALinkedInstallRoot()
	{
		using var temp = new TempFolder();
		var target = Directory.CreateDirectory(Path.Combine(temp.Root, "target")).FullName;
		var link = Path.Combine(temp.Root, "link");
		Directory.CreateSymbolicLink(link, target);

		Assert.Throws<IOException>(() => InstallPackage.Prepare(link));
		// Prepare must not only throw but also write nothing through the link into the target
		// folder.
		Assert.Empty(Directory.GetFileSystemEntries(target));
	}

	[Fact]
	public void ArtifactSignatureRefusesAChangedPackageOrSignature()
	{
		var package = Resource("Client.zip");
		var signature = Resource("Client.sig");
		var changed = (byte[])package.Clone();
		changed[changed.Length / 2] ^= 1;

		Assert.Throws<CryptographicException>(() => ArtifactSignature.Verify(new MemoryStream(changed), ArchiveName, new MemoryStream(signature)));
		// A signature cut to its first 63 bytes must be refused as well.
		Assert.Throws<CryptographicException>(() => ArtifactSignature.Verify(new MemoryStream(package), ArchiveName, new MemoryStream(signature[..63])));
		// Payload reads the original package but is given the upper-case hex SHA-256 of the
		// changed bytes, so a hash that does not fit the stream must throw.
		Assert.Throws<CryptographicException>(() => ArtifactSignature.Payload(new MemoryStream(package), ArchiveName, Convert.ToHexString(SHA256.HashData(changed))));
	}

	[Fact]
	public void ArchiveRulesRefuseUnsafePathsAndInvalidLayouts()
	{
		const string exe = "LorvitorScope/LorvitorScope.exe";
		// Each row is one archive. The rows cover a parent or empty segment, a leading slash,
		// device names including one with a superscript digit, a trailing dot or space, names
		// equal but for case, a missing executable, another top folder and a wrong-cased top
		// folder.
		string[][] refused =
		[
			[exe, "LorvitorScope/../x.dll"],
			[exe, "LorvitorScope//x.dll"],
			[exe, "/LorvitorScope/x.dll"],
			[exe, "LorvitorScope/CON.txt"],
			[exe, "LorvitorScope/com1"],
			[exe, "LorvitorScope/LPT\u00B9.log"],
			[exe, "LorvitorScope/x."],
			[exe, "LorvitorScope/x "],
			[exe, "LorvitorScope/a.dll", "LorvitorScope/A.DLL"],
			["LorvitorScope/x.dll"],
			[exe, "Other/x.dll"],
			[exe, "lorvitorscope/x.dll"],
		];
		foreach (var names in refused)
		{
			Assert.Throws<InvalidDataException>(() => StandaloneFiles(names, link: false));
		}
		Assert.Throws<InvalidDataException>(() => StandaloneFiles([exe, "LorvitorScope/x.dll"], link: true));
		// The directory entry is not counted, so three entries give two files.
		Assert.Equal(2, StandaloneFiles([exe, "LorvitorScope/data/", "LorvitorScope/data/x.json"], link: false));
	}

	/// <summary>
	/// Runs InstallPackage.StandaloneFiles on an archive of empty entries; with link, the last
	/// entry is a symbolic link.
	/// </summary>
	private static int StandaloneFiles(string[] names, bool link)
	{
		var stream = new MemoryStream();
		// leaveOpen keeps the stream usable after the writing archive is disposed, and that
		// dispose is when the archive is written out.
		using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
		{
			foreach (var name in names)
			{
				archive.CreateEntry(name).ExternalAttributes = link && name == names[^1] ? 0xA1FF << 16 : 0;
			}
		}
		stream.Position = 0;
		using var read = new ZipArchive(stream);
		var method = typeof(InstallPackage).GetMethod("StandaloneFiles", BindingFlags.NonPublic | BindingFlags.Static)!;
		// DoNotWrapExceptions lets InvalidDataException reach Assert.Throws directly rather than
		// inside a TargetInvocationException. The result is read only for its count.
		return ((System.Collections.ICollection)method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, [read], null)!).Count;
	}
}
