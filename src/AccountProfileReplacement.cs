/*
 * Replaces a local account folder in two phases. Stage writes the new account into a uniquely
 * named temporary sibling folder, stamps it with a random generation token, and renames it to a
 * fixed "-new-account" sibling. Apply later checks that token and the account file, moves the
 * current folder to a backup, and renames the staged folder into place. Both methods resolve the
 * same full path, so Apply finds the stage only when both are given the same profile.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal static class AccountProfileReplacement
{
    const string GenerationFile = "account-profile-generation";

    /// <summary>
    /// Returns the full path with trailing separators removed, so appending a suffix names a
    /// sibling folder. For example "C:\Data\Profile\" becomes "C:\Data\Profile", and its stage
    /// becomes "C:\Data\Profile-new-account". Throws when the parent folder does not exist.
    /// </summary>
    static string ProfilePath(string profile)
    {
        string full = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (Path.GetDirectoryName(full) == null || !Directory.Exists(Path.GetDirectoryName(full)))
            throw new IOException("The local account folder could not be safely located.");
        return full;
    }

    /// <summary>
    /// Rejects a folder that is missing and one that is a reparse point, such as a junction or
    /// symbolic link.
    /// </summary>
    static void RequireFolder(string path)
    {
        if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The local account folder could not be safely moved.");
    }

    /// <summary>
    /// Returns the token only when the file is exactly 32 bytes and parses as an "N"-format GUID.
    /// Any other case yields an empty string, which Apply treats as an unfinished stage.
    /// </summary>
    internal static string Generation(string profile)
    {
        string file = Path.Combine(profile, GenerationFile);
        if (!File.Exists(file) || new FileInfo(file).Length != 32) return "";
        string value = File.ReadAllText(file);
        Guid parsed;
        return Guid.TryParseExact(value, "N", out parsed) ? value : "";
    }

    internal static void Stage(string profile, Action<string> writeAccount)
    {
        string full = ProfilePath(profile);
        RequireFolder(full);
        string target = full + "-new-account";
        if (Directory.Exists(target))
            throw new IOException("Close and reopen the app to finish creating your new account.");
        // The temporary name includes the token, so leftovers from an interrupted stage cannot
        // collide with it. The token file is written after the account, so a folder that reaches
        // the final name always has one.
        string generation = Guid.NewGuid().ToString("N"), temporary = target + "-" + generation;
        Directory.CreateDirectory(temporary);
        writeAccount(temporary);
        File.WriteAllText(Path.Combine(temporary, GenerationFile), generation);
        Directory.Move(temporary, target);
    }

    internal static void Apply(string profile, string accountFile, Func<string, bool> hasAccount)
    {
        string full = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string staged = full + "-new-account";
        // If there is no staged folder, there is nothing to apply.
        if (!Directory.Exists(staged)) return;
        string target = ProfilePath(profile);
        RequireFolder(staged);
        string generation = Generation(staged);
        if (generation == "" || !hasAccount(Path.Combine(staged, accountFile)))
            throw new IOException("The new account could not be loaded. The previous data is preserved.");
        // Combines the UTC time to the second with the generation token, so separate replacements
        // get distinct backup names.
        string backup = target + "-backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + generation;
        bool hadProfile = Directory.Exists(target);
        if (hadProfile) { RequireFolder(target); Directory.Move(target, backup); }
        // If the staged folder cannot be moved and the target is still absent, the old folder is
        // moved back from the backup before the error is rethrown.
        try { Directory.Move(staged, target); }
        catch { if (hadProfile && !Directory.Exists(target)) Directory.Move(backup, target); throw; }
    }
}

/// <summary>
/// Writes the new store into the staged profile folder as gym.bin, in the form GymServer's
/// constructor reads: JSON protected for the current Windows user, as Save writes it.
/// </summary>
internal static class GymStartupProfileReplacement
{
    internal static void StageStore(string folder, Store store)
    {
        byte[] clear = System.Text.Encoding.UTF8.GetBytes(GymServer.Json().Serialize(store));
        File.WriteAllBytes(Path.Combine(folder, "gym.bin"), System.Security.Cryptography.ProtectedData.Protect(clear, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }
}

/// <summary>
/// The program keeps no member photos of its own: the new profile starts with an empty
/// member-photos folder, and the old profile's folder moves to its backup at Apply.
/// </summary>
internal static class MemberPhotoStore
{
    internal static void StageRemove(string folder, string webRoot) { Directory.CreateDirectory(Path.Combine(folder, "member-photos")); }
}
