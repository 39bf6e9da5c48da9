/*
 * Holds a commit's hash, author, date and message, and formats them as a one-line summary.
 */
using System;

namespace GITs
{
    public class Commit1
    {
        public string Hash { get; set; }
        public string AuthorName { get; set; }
        public DateTime Date { get; set; }
        public string Message { get; set; }

        public Commit1()
        {
            // Initialize string properties to empty strings
            Hash = "";
            AuthorName = "";
            Message = "";
        }

        public override string ToString()
        {
            // Hashes of 8 or more characters show only their first 8; shorter ones print whole.
            string shortHash = (Hash.Length >= 8) ? Hash.Substring(0, 8) : Hash;
            return $"[{shortHash}] {Message} — by {AuthorName} on {Date:yyyy-MM-dd HH:mm}";
        }
    }
}
