using System;

namespace MiriDor.cores
{
    /// <summary>
    /// 服务中节点网络检测数据
    /// </summary>
    public class CoreNodeNetworkCheckData
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public Int64 AllotId { get; set; }

        /// <summary>
        /// IP
        /// </summary>
        public String IpAddress { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public Int32 Port { get; set; }

        /// <summary>
        /// 账户
        /// </summary>
        public String Account { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        public String Password { get; set; }
    }
}
