/*
 * Command-line updater that brings an install folder up to the release on a signed feed. It locks
 * the folder, finishes any interrupted update, verifies the fetched manifest against the built-in
 * public key, downloads only the files for which Matches is false, then applies the release.
 */
namespace Lorvitor.Updates;

internal static class Program
{
	/// <summary>
	/// Exit codes: 0 installed or up to date, 1 the update failed, 2 unrecognised arguments.
	/// </summary>
	internal static async Task<int> Main(string[] args)
	{
		if (args.Length is not (1 or 2))
		{
			Console.Error.WriteLine("Usage: Lorvitor.Update <install folder> [feed]");
			return 2;
		}
		try
		{
			var root = Path.GetFullPath(args[0]);
			var feed = new Uri(args.Length == 2 ? args[1] : ClientUpdate.Feed);
			// The using declaration holds the lock until Main returns, through recovery, download
			// and apply.
			using var installLock = ClientUpdate.Lock(root);
			if (ClientUpdate.HasPendingRecovery(root))
			{
				ClientUpdate.Recover(root);
			}
			var release = ClientUpdate.Verify(await ClientUpdate.FetchManifest(feed, CancellationToken.None), UpdatePublicKey.Value);
			if (release.Version <= ClientUpdate.Version(root))
			{
				Console.WriteLine("The installation is up to date.");
				return 0;
			}
			foreach (var file in release.Files.Where(file => !ClientUpdate.Matches(ClientUpdate.SafePath(root, file.Path), file)))
			{
				await ClientUpdate.Download(feed, root, file, CancellationToken.None);
			}
			ClientUpdate.Apply(root, release);
			Console.WriteLine("Release " + release.Version + " is installed.");
			return 0;
		}
		catch (Exception problem)
		{
			Console.Error.WriteLine(problem);
			return 1;
		}
	}
}
