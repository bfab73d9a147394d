namespace TalreRia.Update;

using System;
using System.IO;

/// <summary>
/// Puts a new version into place of the running one.
///
/// Files cannot be deleted while they are running, but they can be renamed, and
/// running programs keep working afterwards. So the running exe is renamed aside
/// and the new one takes its place; what was set aside is removed by a later
/// clean-up. If the new one cannot be put in place, the old one is renamed back.
/// </summary>
public static class ExeSwap
{
    /// <summary>
    /// Moves the running program aside and puts the new one there instead.
    /// </summary>
    ///
    /// <param name="installedExe">The program file in its final place, as named by the shortcuts.</param>
    /// <param name="newExe">The downloaded and verified file, elsewhere on the same drive.</param>
    /// <returns>The file the old one was moved to, or null when there was no old one.</returns>
    public static string? Replace(string installedExe, string newExe)
    {
        if (!File.Exists(newExe))
        {
            throw new FileNotFoundException("the new version is missing", newExe);
        }

        // Stays null when no program is installed yet; the new file is then simply moved into
        // place and null is returned.
        string? aside = null;
        if (File.Exists(installedExe))
        {
            aside = FreeAsideName(installedExe);
            File.Move(installedExe, aside);
        }

        try
        {
            // Both files must be on the same drive so this is a rename, not a copy that could
            // leave a half-written program under the final name.
            File.Move(newExe, installedExe);
        }
        catch
        {
            // Putting the old file back keeps the program startable; if this also fails, the
            // original error is still rethrown.
            if (aside != null)
            {
                try
                {
                    File.Move(aside, installedExe);
                }
                catch (IOException)
                {
                    // nothing more can be done
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            throw;
        }

        return aside;
    }

    /// <summary>
    /// Deletes set-aside programs left by past updates. Files still in use are
    /// skipped and will be removed next time.
    /// </summary>
    /// <returns>The number of files that are still in use.</returns>
    public static int CleanUp(string installedExe)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(installedExe));
        if (!Directory.Exists(folder))
        {
            return 0;
        }

        // Counts only files that could not be deleted, so 0 means nothing set aside remains.
        int busy = 0;
        // Matches "name.exe.old", "name.exe.old2" and so on, the names produced by FreeAsideName.
        foreach (string path in Directory.EnumerateFiles(
                     folder, Path.GetFileName(installedExe) + ".old*"))
        {
            if (!TryDelete(path))
            {
                busy++;
            }
        }

        return busy;
    }

    private static string FreeAsideName(string exe)
    {
        // The first try is ".old", then ".old2" to ".old64"; a name held by a still-running copy
        // is skipped, so up to 64 copies can run side by side.
        for (int i = 1; i <= 64; i++)
        {
            string candidate = exe + (i == 1 ? ".old" : ".old" + i);
            // An existing leftover is reused only if it can be deleted, since a running file
            // cannot be.
            if (!File.Exists(candidate) || TryDelete(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("too many old copies of the program are still running");
    }

    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
