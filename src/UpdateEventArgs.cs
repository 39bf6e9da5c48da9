/*
 * Event data carrying the old and new commit hashes and the time of the update.
 */
using System;

public class UpdateEventArgs : EventArgs
{
    public string OldCommitHash { get; set; }
    public string NewCommitHash { get; set; }
    public DateTime UpdateTime { get; set; }
}
