/*
 * Flat record of one process read for display: order, ids, names and sent and received traffic
 * totals.
 */
namespace MiriDor.models;

// 系统进程信息（数据读取）
public class ProcessQueryInfo
{
    public int NodeOrder { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public int ParentId { get; set; }

    public string ParentName { get; set; }

    public long SendFlow { get; set; }

    public long ReviceFlow { get; set; }
}
