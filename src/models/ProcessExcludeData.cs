/*
 * One entry of the local network whitelist: checkbox state, name and process.
 */
namespace MiriDor.models;

// 本地网络白名单
public class ProcessExcludeData
{
    // 勾选状态
    public bool RowIsCheck { get; set; }

    public string Name { get; set; }

    public string Process { get; set; }
}
