/*
 * Stand-in for ProxySocket.cores.CoreGress, a class of another library that the sign-in page
 * creates once the user is signed in. That library is not available, so this class keeps only
 * the constructor the client calls and does nothing.
 */
namespace ProxySocket.cores
{
    public class CoreGress
    {
        public CoreGress()
        {
        }
    }
}
