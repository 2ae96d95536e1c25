namespace MiriDor.models;

/// <summary>
/// Reply to a project or process save: MessageCode 0 means saved, and ProcessList holds the rule
/// text that now applies.
/// </summary>
public class SaveItemProcess
{
    public int MessageCode { get; set; }
    public string ProcessList { get; set; }
}
