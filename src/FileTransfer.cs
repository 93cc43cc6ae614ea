using System.IO;

namespace ERechnungsPruefer;

/// <summary>Outcome of transferring a file into one target folder.</summary>
public sealed record TransferOutcome(string Folder, bool Ok, string Message);

/// <summary>
/// Copies (or moves) a file into one or several folders. Folders are treated
/// independently. A same-named existing file is never overwritten silently: the caller's
/// conflict handler decides (rename, skip, overwrite).
/// </summary>
public static class FileTransfer
{
    /// <returns>One outcome per folder plus whether the source was deleted (move mode).</returns>
    public static (List<TransferOutcome> Outcomes, bool SourceDeleted) Run(
        string source, IReadOnlyList<string> folders, bool move,
        Func<string, ConflictChoice> onConflict)
    {
        var outcomes = new List<TransferOutcome>();
        var fileName = Path.GetFileName(source);
        // A single-folder move becomes a real file system move instead of a copy
        // followed by deleting the original.
        var moveInPlace = move && folders.Count == 1;
        foreach (var folder in folders)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    outcomes.Add(new TransferOutcome(folder, false, "Der Ordner existiert nicht."));
                    continue;
                }
                // Compared case-insensitively. If the source already lies in this folder, the
                // target would be the source itself, so an overwrite or move would act on the
                // original.
                if (string.Equals(Path.GetFullPath(Path.GetDirectoryName(source)!),
                    Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
                {
                    outcomes.Add(new TransferOutcome(folder, false, "Die Datei liegt bereits in diesem Ordner."));
                    continue;
                }
                var target = Path.Combine(folder, fileName);
                var overwrite = false;
                if (File.Exists(target))
                {
                    var choice = onConflict(target);
                    if (choice == ConflictChoice.Skip)
                    {
                        outcomes.Add(new TransferOutcome(folder, false, "Übersprungen: Es existiert bereits eine gleichnamige Datei."));
                        continue;
                    }
                    // Any choice other than Skip or Rename means overwrite.
                    if (choice == ConflictChoice.Rename) target = UniqueName(target);
                    else overwrite = true;
                }

                if (moveInPlace) File.Move(source, target, overwrite);
                else File.Copy(source, target, overwrite);
                outcomes.Add(new TransferOutcome(folder, true, Path.GetFileName(target)));
            }
            catch (UnauthorizedAccessException)
            {
                // Per-folder failures are recorded and the loop goes on with the next folder.
                outcomes.Add(new TransferOutcome(folder, false, "Zugriff verweigert: Für diesen Ordner fehlen die Schreibrechte.")); }
            catch (Exception ex)
            {
                outcomes.Add(new TransferOutcome(folder, false, ex.Message));
            }
        }

        var sourceDeleted = false;
        // Copy mode never deletes. A multi-folder move deletes the original only if every folder
        // reported Ok, so a skip, missing folder or failure keeps it.
        if (move)
        {
            if (moveInPlace)
                sourceDeleted = !File.Exists(source); // a failed move leaves it in place
            else if (outcomes.All(o => o.Ok))
                try
                {
                    File.Delete(source);
                    sourceDeleted = true;
                }
                catch (Exception ex)
                {
                    // Adds one extra outcome beyond the folder count, labelled "Quelldatei"
                    // instead of a folder.
                    outcomes.Add(new TransferOutcome("Quelldatei", false,
                        $"Die Originaldatei konnte nicht gelöscht werden: {ex.Message}"));
                }
        }
        return (outcomes, sourceDeleted);
    }

    /// <summary>"Name (2)", "Name (3)", … next to the original.</summary>
    private static string UniqueName(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Takes the first free number, e.g. "Rechnung.xml" becomes "Rechnung (2).xml", then
        // "Rechnung (3).xml".
        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
}
