/*
 * Holds one commit's hash, author, date and message, and formats them into a single readable line.
 */
using System;

namespace GITs
{
    public class Commit
    {
        public string Hash { get; set; }
        public string AuthorName { get; set; }
        public DateTime Date { get; set; }
        public string Message { get; set; }

        public Commit()
        {
            // Strings start empty rather than null, so ToString can read Hash.Length right after
            // construction.
            Hash = "";
            AuthorName = "";
            Message = "";
        }

        public override string ToString()
        {
            // Hashes of eight or more characters are cut to their first eight; shorter ones are
            // shown whole, so Substring stays in range.
            string shortHash = Hash.Length >= 8 ? Hash.Substring(0, 8) : Hash;
            return $"[{shortHash}] {Message} — by {AuthorName} on {Date:yyyy-MM-dd HH:mm}";
        }
    }
}
