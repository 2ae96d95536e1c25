/*
 * Contact dialog with two entries: agent contact and official support. The agent row appears only
 * for signed-in users when an agent number is configured. Each button first shows an explanatory
 * alert and then hands a URI to the shell to launch the matching chat handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace MiriDor.windows
{
    public partial class OnlineServiceWindow : Window
    {


        public OnlineServiceWindow()
        {
            InitializeComponent();
        }



        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The label is filled before the visibility check, so it is set even when the row ends
            // up hidden.
            label_agent.Content = ClassExtend.TryFormat("服务QQ：{0}", CoreConfig.agentQQ);

            // The agent row is hidden if either condition holds: an empty agent number or a user
            // who is not signed in.
            if (CoreConfig.agentQQ == "" || !CoreRun.UserSigninState)
            {
                panel_agent.Visibility = Visibility.Collapsed;
            }

        }


        private void window_MouseDragMove(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }



        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void btn_service_agent_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                CoreMessageHelper.Alert(ClassExtend.TryFormat("将启动你本地的腾讯QQ（TIM），如果未安装\r\n可主动联系代理商服务QQ：{0}\r\n每天在线服务时间：9:00-24:00", CoreConfig.agentQQ), "无虑包机");
                // On .NET Framework, Process.Start with a URI string goes through the shell, so
                // the registered protocol handler opens it; any launch failure is swallowed by the
                // catch.
                System.Diagnostics.Process.Start(ClassExtend.TryFormat("tencent://Message/?Uin={0}", CoreConfig.agentQQ));
            }
            catch { }

        }


        private void btn_service_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                CoreMessageHelper.Alert("将启动你本地的腾讯QQ（TIM），如果未安装\r\n可主动联系官方客服QQ：100000000\r\n每天在线服务时间：9:00-24:00", "无虑包机");
                // Same alert-then-launch pattern, but with a fixed address opened by the default
                // handler for that scheme.
                System.Diagnostics.Process.Start("http://service.example/chat");
            }
            catch { }

        }
    }
}
