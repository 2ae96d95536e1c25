/*
 * Protocol types of a network filter rule, as stored in the first comma field of a rule line and
 * in NetworkFilterInfo.Type. The first four match the type list of the filter form window
 * (0 all, 1 TCP, 2 UDP, 3 domain); host and udpUserSocket are only written by presets and are
 * handled by NetworkFilter.Add.
 */
namespace MiriDor.cores.StaticCall
{
    public enum ProtocolMode
    {
        all = 0,            //全部协议
        tcp = 1,            //TCP协议
        udp = 2,            //UDP协议
        domain = 3,         //域名解析
        host = 4,           //HOSTS记录
        udpUserSocket = 5   //UDP协议走本地
    }
}
