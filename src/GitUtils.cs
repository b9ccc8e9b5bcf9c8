/*
 * Runs the git command line in the process's current directory to read the current branch name and
 * the commit count of HEAD.
 */
using System.Diagnostics;
using UnityEngine;

public static class GitUtils
{
    public static string GetBranchName()
    {
        return RunGitCommand("rev-parse --abbrev-ref HEAD");
    }

    /// <summary>
    /// Returns 0 whenever the output does not parse as an integer, including the empty string
    /// returned on failure.
    /// </summary>
    public static int GetChangelistCount()
    {
        if (int.TryParse(RunGitCommand("rev-list --count HEAD"), out int changelistCount))
        {
            return changelistCount;
        }
        return 0;
    }

    /// <summary>
    /// Returns the trimmed standard output; an exception is logged and turned into an empty string,
    /// and the exit code is not checked.
    /// </summary>
    private static string RunGitCommand(string arguments)
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "git",
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // Standard output is read to the end before WaitForExit, so the child process cannot
            // block on a full output pipe.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogError($"Failed to run git command: {arguments}. Exception: {ex.Message}");
            return string.Empty;
        }
    }
}
