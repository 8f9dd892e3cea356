/*
 * Gives each test its own temporary folder and deletes it, contents included, on dispose.
 */
namespace Lorvitor.Tests;

internal sealed class TempFolder : IDisposable
{
	public string Root { get; } = Directory.CreateTempSubdirectory("lorvitor-tests-").FullName;

	public void Dispose() => Directory.Delete(Root, true);
}
