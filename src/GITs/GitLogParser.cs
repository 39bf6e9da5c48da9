using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GITs
{
    public static class GitLogParser
    {
        private static readonly Regex CommitHeaderRegex =
            new Regex(@"^commit\s+([a-f0-9]{40})$", RegexOptions.Compiled);
        private static readonly Regex AuthorRegex =
            new Regex(@"^Author:\s+(.+?)\s+<(.+?)>$", RegexOptions.Compiled);
        private static readonly Regex DateRegex =
            new Regex(@"^Date:\s+(.+)$", RegexOptions.Compiled);

        /// <summary>
        /// Returns null for an empty block or a missing header, while missing author or date lines
        /// leave their defaults.
        /// </summary>
        public static Commit1 ParseCommit(string block)
        {
            if (string.IsNullOrWhiteSpace(block))
                return null;
            // Split the block into lines using "\r\n" or "\n"
            var lines = block.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length == 0)
                return null;

            string hash = "";
            string authorName = "";
            // DateTime.MinValue remains when the Date line is absent, unmatched or unparseable.
            DateTime date = DateTime.MinValue;
            string message = "";

            int i = 0;
            // Parse header line: should be "commit <hash>"
            var headerMatch = CommitHeaderRegex.Match(lines[i++]);
            if (!headerMatch.Success)
                return null;
            hash = headerMatch.Groups[1].Value;

            // Optional "Merge:" line
            if (i < lines.Length && lines[i].StartsWith("Merge:"))
            {
                i++;
            }

            // Parse Author line
            if (i < lines.Length)
            {
                var authorMatch = AuthorRegex.Match(lines[i++]);
                if (authorMatch.Success)
                {
                    authorName = authorMatch.Groups[1].Value.Trim();
                    // Ignore email if not needed
                }
            }

            // Parse Date line
            if (i < lines.Length)
            {
                var dateMatch = DateRegex.Match(lines[i++]);
                if (dateMatch.Success)
                {
                    // Example format: "Wed May 21 11:57:24 2025 +0300"
                    if (DateTime.TryParseExact(
                            dateMatch.Groups[1].Value.Trim(),
                            "ddd MMM d HH:mm:ss yyyy zzz",
                            CultureInfo.GetCultureInfo("en-US"),
                            DateTimeStyles.AdjustToUniversal,
                            out DateTime parsed))
                    {
                        // Parsed as UTC first, then shown in the machine's local zone.
                        date = parsed.ToLocalTime();
                    }
                }
            }

            // Skip a blank line if present
            if (i < lines.Length && string.IsNullOrWhiteSpace(lines[i]))
            {
                i++;
            }

            // Collect commit message lines (typically indented by 4 spaces)
            var messageLines = new List<string>();
            while (i < lines.Length)
            {
                string line = lines[i++];
                if (line.StartsWith("    "))
                {
                    messageLines.Add(line.Substring(4));
                }
                else if (string.IsNullOrWhiteSpace(line))
                {
                    messageLines.Add("");
                }
                else
                {
                    // The first unindented, non-blank line ends the message, so anything after it
                    // is ignored.
                    break;
                }
            }
            // Blank lines inside the message are kept, and trailing blank lines are removed by
            // TrimEnd.
            message = string.Join("\n", messageLines).TrimEnd();

            return new Commit1
            {
                Hash = hash,
                AuthorName = authorName,
                Date = date,
                Message = message
            };
        }

        public static Commit1[] ParseGitLog(string log)
        {
            if (string.IsNullOrWhiteSpace(log))
                return new Commit1[0];

            // The zero-width lookahead keeps "commit <hash>" at the start of each block, so
            // ParseCommit can match its header. It only splits at the start of a line, because
            // message lines are indented and may mention other commits' hashes.
            var commitBlocks = Regex.Split(log.Trim(), @"(?m)(?=^commit\s+[a-f0-9]{40})");

            var commits = new List<Commit1>();
            // Index 0 is skipped because the lookahead split leaves whatever precedes the first
            // header there, which is empty when the log starts with "commit".
            for (int i = 1; i < commitBlocks.Length; i++)
            {
                string block = commitBlocks[i].Trim();
                if (string.IsNullOrWhiteSpace(block))
                    continue;

                var commit = ParseCommit(block);
                if (commit != null)
                {
                    commits.Add(commit);
                }
            }
            return commits.ToArray();
        }
    }
}
