using System;

namespace MiriDor.models;

/// <summary>
/// One queued log entry: the file suffix it goes to, its text, when it was made and whether it
/// reports an exception.
/// </summary>
public class LogInfo
{
    public string File { get; set; }
    public string Content { get; set; }
    public DateTime Time { get; set; }
    public bool IsException { get; set; }
}
