/*
 * Describes downloadable model packs and installs them into one folder per pack under a
 * caller-given models root. InstallAsync fetches each missing file through ModelDownload and
 * renames it to the pack's chosen name, because projector pairing in ModelLibrary depends on file
 * names. It reports progress as one running total for the whole pack. The remaining helpers format
 * sizes, measure a folder and delete it.
 */
namespace Ralrorex.Shared.Models;

/// <summary>
/// One downloadable file belonging to a <see cref="Pack"/>.
/// </summary>
/// <param name="Url">Direct HTTPS download URL for the file.</param>
/// <param name="Name">
/// Exact on-disk filename to save as. Ralrorex finds a vision model's projector by
/// name against the files next to the model
/// (see <see cref="ModelLibrary.FindProjector"/>).
/// </param>
/// <param name="ApproxBytes">Rough download size, for progress.</param>
public sealed record PackFile(string Url, string Name, long ApproxBytes);

/// <summary>
/// A downloadable model bundle: one or more files installed together into one folder.
/// </summary>
/// <param name="Id">
/// Stable slug id. Doubles as the install folder name under the models
/// directory (see <see cref="PackStore.FolderOf"/>).
/// </param>
/// <param name="Name">Human display name.</param>
/// <param name="Description">One line on what the pack is for and why to pick it.</param>
/// <param name="License">License string shown to the user.</param>
public sealed record Pack(string Id, string Name, string Description, string License, IReadOnlyList<PackFile> Files)
{
	/// <summary>Total download size across all <see cref="Files"/>.</summary>
	public long ApproxBytes => Files.Sum(f => f.ApproxBytes);
}

/// <summary>
/// Downloads, installs and removes packs under a models root that callers pass in.
/// </summary>
public static class PackStore
{
	/// <summary>Absolute install folder for a pack by its <see cref="Pack.Id"/>.</summary>
	public static string FolderOf(string root, Pack pack)
	{
		// The pack id is used as the folder name exactly as given.
		return Path.Combine(root, pack.Id);
	}

	/// <summary>Absolute install path of one pack file.</summary>
	public static string PathOf(string root, Pack pack, PackFile file)
	{
		return Path.Combine(root, pack.Id, file.Name);
	}

	/// <returns>True only when every file in the pack already exists on disk.</returns>
	public static bool IsInstalled(string root, Pack pack)
	{
		// Existence only; sizes are not checked, and a pack with no files counts as installed.
		return pack.Files.All(f => File.Exists(PathOf(root, pack, f)));
	}

	/// <summary>
	/// Downloads each file into the pack folder, preserving the pack's chosen
	/// filename. Files already present are skipped, so resuming after a failure only
	/// fetches what is still missing. If the downloader names a different file,
	/// it is renamed to match.
	/// </summary>
	/// <param name="root">Models root directory.</param>
	/// <param name="progress">Receives (bytesDone, bytesTotal) across the whole pack; may be null.</param>
	/// <param name="ct">Cooperative cancellation.</param>
	public static async Task InstallAsync(
		string root,
		Pack pack,
		IProgress<(long Done, long Total)>? progress,
		CancellationToken ct)
	{
		var folder = FolderOf(root, pack);
		Directory.CreateDirectory(folder);

		// The total is only an estimate from ApproxBytes, so each report raises it to at least the
		// bytes done.
		long total = pack.ApproxBytes;
		long done = 0;

		foreach (var file in pack.Files)
		{
			var target = PathOf(root, pack, file);
			if (!File.Exists(target))
			{
				// Copied per file because done keeps growing. Example: a 3 GB first file is done,
				// and the second reports 1 GB, so the bar shows 4 GB.
				long doneBefore = done;
				var syncProgress = progress is null ? null : new SyncProgress(p =>
				{
					progress.Report((doneBefore + p.Done, Math.Max(total, doneBefore + p.Total)));
				});

				var downloaded = await ModelDownload.DownloadAsync(
					file.Url, folder, syncProgress, ct).ConfigureAwait(false);

				// The move overwrites any file already at the target name.
				if (!string.Equals(Path.GetFileName(downloaded), file.Name, StringComparison.OrdinalIgnoreCase))
					File.Move(downloaded, target, overwrite: true);
			}

			// Files skipped as already present count here too, so a resumed install starts the bar
			// where the last one stopped.
			done += File.Exists(target) ? new FileInfo(target).Length : file.ApproxBytes;
			progress?.Report((done, Math.Max(total, done)));
		}
	}

	public static string FormatSize(long bytes)
	{
		// Decimal units, with integer division below a gigabyte: 1_500_000_000 gives "1.5 GB" and
		// 2_999_999 gives "2 MB".
		return bytes is >= 1_000_000_000 ?
			$"{bytes / 1_000_000_000.0:0.0} GB" :
			bytes >= 1_000_000 ? $"{bytes / 1_000_000} MB" :
			bytes >= 1_000 ? $"{bytes / 1_000} KB" : $"{bytes} B";
	}

	public static long SizeOnDisk(string folder)
	{
		if (!Directory.Exists(folder)) return 0;
		long total = 0;
		foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
			try { total += new FileInfo(file).Length; } catch (IOException) { }
		return total;
	}

	public static bool TryDelete(string folder)
	{
		try
		{
			// A folder that is already gone counts as success.
			if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Log.Warn($"Deleting {folder} failed (in use?)", ex);
			return false;
		}
	}

	/// <summary>
	/// Forwards each report directly on the calling thread, so the outer progress receives the
	/// combined pack totals without an extra hop.
	/// </summary>
	sealed class SyncProgress(Action<(long Done, long Total)> report) : IProgress<(long Done, long Total)>
	{
		public void Report((long Done, long Total) value) => report(value);
	}
}
