/*
 * Result codes that the API server returns in APIResponseData.result besides 0 (success). Error
 * is also what APIRequest itself reports when a request fails.
 */
namespace MiriDor
{
    public static class APIResultStatus
    {
        public const int UserSigninFail = 101;      //账户名称或密码错误
        public const int DeviceOnline = 102;        //设备已经在线
        public const int DeviceCreateFail = 103;    //读取或创建设备失败
        public const int IdentityFail = 104;        //安全口令无效
        public const int Error = 500;               //请求或程序错误
    }
}
