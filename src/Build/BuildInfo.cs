/*
 * Holds fixed build metadata (date, target, type, number and branch) as constants and turns it
 * into server requests. It builds the latest-build query URL, compares server build-type strings
 * with a requested one, and resolves and opens a build's download URL. CurrentServerBuildType maps
 * the local BuildType onto the server's "release"/"dev" strings, which LatestBuildInfoUrl and
 * MatchesServerBuildType take as their requested type.
 */
using System;
using UnityEngine;

public static class BuildInfo
{
    private class EditorBuildInfo
    {
        public int buildNumber;
        
        public string branchName;
        public string buildTarget;
    }
    
    private static EditorBuildInfo editorBuildInfo = null;

    private static EditorBuildInfo GetOrCreateEditorBuildInfo()
    {
        return null;
    }

    public static DateTime BuildDate => buildDate;
    
    public static string BuildTarget => buildTarget;
    
    /// <summary>
    /// Built from a raw tick count (100-nanosecond units since year 1), so the resulting DateTime
    /// has Kind Unspecified.
    /// </summary>
    private static readonly DateTime buildDate = new DateTime(639255443526187980L);

    private const string buildTarget = "StandaloneOSX";

    private const BuildType buildType = BuildType.Public;

    public static BuildType GetBuildType()
    {
        return buildType;
    }
    
    private const int buildNumber = 2731;
    public static int BuildNumber => buildNumber;
    
    private const string branchName = "dev";

    public static string BranchName => branchName;

    public enum BuildType
    {
        Public,
        Dev,
        Editor
    }
    
    /// <summary>
    /// The public fields carry snake_case names, which are the keys a serializer matches when
    /// filling this class.
    /// </summary>
    [Serializable]
    public class ServerBuildInfo
    {
        public string build_time;
        public int build_number;
        public string build_target;
        public string build_type;
        public string branch_name;
        public string upload_file_path;
        public string download_url;
    }

    /// <summary>
    /// Only Public maps to "release"; Dev and Editor both map to "dev".
    /// </summary>
    public static string CurrentServerBuildType => buildType == BuildType.Public ? "release" : "dev";

    /// <summary>
    /// Each part is percent-escaped so that it stays a single path segment or query value; e.g. a
    /// branch "feature/x" becomes "feature%2Fx". A null requestedBuildType makes
    /// Uri.EscapeDataString throw.
    /// </summary>
    public static string LatestBuildInfoUrl(string requestedBuildType)
    {
        var escapedBranch = Uri.EscapeDataString(BranchName);
        var escapedTarget = Uri.EscapeDataString(BuildTarget);
        var escapedBuildType = Uri.EscapeDataString(requestedBuildType);
        return $"https://builds.example/get_latest_build_infos/{escapedBranch}/{escapedTarget}?build_type={escapedBuildType}";
    }

    /// <summary>
    /// The comparison ignores case and surrounding whitespace, so " Release " matches "release". A
    /// null or blank actual type counts as "release", while a null requested type throws on Trim.
    /// </summary>
    public static bool MatchesServerBuildType(string actualBuildType, string requestedBuildType)
    {
        var normalizedActualType = string.IsNullOrWhiteSpace(actualBuildType)
            ? "release"
            : actualBuildType.Trim().ToLowerInvariant();
        var normalizedRequestedType = requestedBuildType.Trim().ToLowerInvariant();

        // Backward compatibility: some existing server rows can still expose "development".
        if (normalizedActualType == "development")
        {
            // With BranchName "dev", an actual type of "development" becomes "dev" and so matches
            // a requested "dev" or "development".
            normalizedActualType = BranchName;
        }
        if (normalizedRequestedType == "development")
        {
            normalizedRequestedType = BranchName;
        }

        return normalizedActualType == normalizedRequestedType;
    }
    
    public static string GetDownloadUrl(ServerBuildInfo serverBuild)
    {
        // A relative path is joined onto the build host with its leading slashes trimmed, so
        // "/a/b.zip" gives ".../a/b.zip" with no double slash. Any value starting with "http" in
        // any case, "https" included, is returned unchanged. A null download_url throws.
        if (!serverBuild.download_url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return $"https://builds.example/{serverBuild.download_url.TrimStart('/')}";
        }
        return serverBuild.download_url;
    }

    public static void Download(ServerBuildInfo serverBuild)
    {
        // The resolved URL is handed to Application.OpenURL; nothing is downloaded in-process
        // here.
        Application.OpenURL(GetDownloadUrl(serverBuild));
    }
}
