using System;
using Xunit;

namespace GITs.Tests
{
    public class GitLogParserTests
    {
        [Fact]
        public void ParsesGitLogWithMergeAndMessageOfSeveralLines()
        {
            using var repos = new TempRepos();
            string work = repos.Work;
            TempRepos.Git(work, "checkout -q -b side");
            TempRepos.Commit(work, "s.txt", "side", "side");
            TempRepos.Git(work, "checkout -q main");
            TempRepos.Commit(work, "b.txt", "main", "Subject", "-m \"Body line\" --date=\"2025-05-21T11:57:24+0530\"");
            TempRepos.Git(work, "revert --no-edit HEAD");
            TempRepos.Git(work, "merge -q --no-ff side -m \"Merge side\"");

            // --first-parent keeps the side commit out, so the three entries are the merge, the
            // revert and Subject, in that order.
            var commits = GitLogParser.ParseGitLog(TempRepos.Git(work, "log --first-parent -3"));

            Assert.Equal(3, commits.Length);
            string mergeHash = TempRepos.Git(work, "rev-parse HEAD");
            Assert.Equal(mergeHash, commits[0].Hash);
            Assert.Equal("Tester", commits[0].AuthorName);
            Assert.Equal("Merge side", commits[0].Message);
            // ToString shows the hash cut to its first eight characters.
            Assert.StartsWith($"[{mergeHash.Substring(0, 8)}] Merge side — by Tester on ", commits[0].ToString());
            Assert.Equal($"Revert \"Subject\"\n\nThis reverts commit {commits[2].Hash}.", commits[1].Message);
            Assert.Equal("Subject\n\nBody line", commits[2].Message);
            Assert.Equal(new DateTimeOffset(2025, 5, 21, 11, 57, 24, new TimeSpan(5, 30, 0)).LocalDateTime, commits[2].Date);
        }

        [Fact]
        public void SkipsTextWithoutHeaderAndShowsShortHashWhole()
        {
            // Text without a commit header yields null rather than a partial commit.
            Assert.Null(GitLogParser.ParseCommit("Author: A <a@b.c>\n\n    text"));
            Assert.Empty(GitLogParser.ParseGitLog("no commits here"));
            // A hash shorter than eight characters is shown whole. The unset message and author
            // leave empty gaps.
            Assert.StartsWith("[abc]  — by  on ", new Commit1 { Hash = "abc" }.ToString());
        }
    }
}
