using System;
using System.Diagnostics;
using System.IO;

namespace GITs.Tests
{
    /// <summary>
    /// A temporary folder with a bare repository "remote.git" as origin and a clone "work" on
    /// branch main that tracks it, with one pushed commit.
    /// </summary>
    public sealed class TempRepos : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives each instance its own folder, so tests do not share
        /// repositories.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "gits-" + Guid.NewGuid().ToString("N"));
        public string Remote => Path.Combine(Root, "remote.git");
        public string Work => Path.Combine(Root, "work");

        public TempRepos()
        {
            Directory.CreateDirectory(Root);
            // -b main fixes the branch name whatever the machine's default branch setting is.
            Git(Root, "init -q --bare -b main remote.git");
            Git(Root, "init -q -b main work");
            Git(Work, $"remote add origin \"{Remote}\"");
            Commit(Work, "a.txt", "one", "first");
            // -u makes work track origin/main, so pulls have an upstream.
            Git(Work, "push -q -u origin main");
        }

        /// <summary>Commits a file (deleted when text is null) in a second clone, pushes it and returns the new hash.</summary>
        public string PushFromOtherClone(string file, string text)
        {
            string other = Path.Combine(Root, "other");
            // The second clone is made once and reused, so each call adds one more commit on top.
            if (!Directory.Exists(other))
                Git(Root, "clone -q remote.git other");
            Commit(other, file, text, "remote change");
            Git(other, "push -q origin main");
            return Git(other, "rev-parse HEAD");
        }

        public static void Commit(string dir, string file, string text, string message, string options = "")
        {
            if (text == null)
                File.Delete(Path.Combine(dir, file));
            else
                File.WriteAllText(Path.Combine(dir, file), text);
            Git(dir, "add -A");
            // The message is put inside double quotes without escaping, so it must not contain
            // one. The options are passed as raw arguments.
            Git(dir, $"commit -q -m \"{message}\" {options}");
        }

        public static string Git(string dir, string args)
        {
            // The identity is passed with -c so commits work without any global git configuration.
            var info = new ProcessStartInfo("git", "-c user.name=Tester -c user.email=tester@example.com " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(info);
            // Output is read before WaitForExit, because waiting first can deadlock once the
            // output fills the pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit throws, so a failed setup step fails the test instead of passing
            // silently.
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"git {args} exited with {process.ExitCode}");
            // The output is trimmed so hashes from rev-parse compare equal without their trailing
            // newline.
            return output.Trim();
        }

        public void Dispose() => Directory.Delete(Root, true);
    }
}
