/*
 * Generic API reply: numeric result, message text and an untyped data payload.
 */
namespace MiriDor.models;

// API纯json数据
public class APIResponseData
{
    public int result { get; set; }

    public string message { get; set; }

    public object data { get; set; }
}
