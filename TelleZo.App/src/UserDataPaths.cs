/*
 * Returns the user profile and local application data folders, preferring the known-folder result
 * and falling back to the environment variable. Only fully qualified paths are accepted; relative
 * or empty values throw DirectoryNotFoundException rather than resolving against the current
 * directory.
 */
using System;
using System.IO;

namespace TelleZo.App;

/// <summary>Resolves Windows user folders without launch-directory or environment traversal.</summary>
public static class UserDataPaths
{
    public static string Profile => Resolve(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetEnvironmentVariable("USERPROFILE"));
    public static string Local => Resolve(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetEnvironmentVariable("LOCALAPPDATA"));

    public static string Resolve(string knownFolder, string? environmentFolder)
    {
        if (Path.IsPathFullyQualified(knownFolder)) return knownFolder;
        if (environmentFolder is not null && Path.IsPathFullyQualified(environmentFolder))
            return environmentFolder;
        throw new DirectoryNotFoundException("Windows user data directory is unavailable.");
    }
}
