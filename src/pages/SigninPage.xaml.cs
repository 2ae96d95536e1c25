/*
 * Runs the sign-in page. It fills the form from saved settings, checks the entered account and
 * password, then starts a background thread that counts down a random 5 to 29 seconds before
 * calling the login API. The countdown thread reaches the controls only through Dispatcher.Invoke,
 * and the whole login result is handled on the UI thread. On success it copies the returned
 * account data into CoreConfig, saves it and switches to the run page. Some failures call doSubmit
 * again, which replaces _doSubmitThread so the older countdown stops itself, while a cancel flag
 * shared with the cancel button can end a countdown early.
 */
using ProxySocket.cores;
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MiriDor.cores;
using MiriDor.models;

namespace MiriDor.pages
{
    public class SwitchNodeThreadParams 
    {
        public int delayed;
        public GridNodeInfo node;
    }
    /// <summary>
    /// SigninPage.xaml 的交互逻辑
    /// </summary>
    public partial class SigninPage : Page
    {
        /// <summary>
        /// Thread of the most recent countdown. doSubmitTimer compares it with Thread.CurrentThread
        /// on every pass, so assigning a new thread retires the older one.
        /// </summary>
        private Thread _doSubmitThread;
        /// <summary>
        /// Set by the cancel button and cleared by doSubmit. It is read once per second only while
        /// counting down, so it cannot stop a login request that has already been sent.
        /// </summary>
        private bool _doSubmitThreadCancel = false;
        private bool _doSubmitTimerThreadCancel = false;


        /// <summary>
        /// Guards Page_Loaded, since WPF can raise Loaded again when the page is shown again.
        /// Without it the username list would be appended twice and auto-login would repeat.
        /// </summary>
        private bool Page_Loaded_state = false;
        /// <summary>
        /// Counts automatic retries after DeviceOnline or Error results. It is reset to 0 when a
        /// failure ends the retry chain, including when the limit of 66 is reached.
        /// </summary>
        private int doSubmitTimerTry = 0;
        public SigninPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (Page_Loaded_state) return;
            Page_Loaded_state = true;
            CoreRun.MainWindow.SigninInitComplete();
            edit_username.Text = CoreConfig.username;
            if (CoreConfig.rememberPassword) edit_password.SetPassword(CoreConfig.password);
            checkbox_rememberPassword.IsChecked = CoreConfig.rememberPassword;
            checkbox_autoLogin.IsChecked = CoreConfig.autoSigin;

            // The dropdown and list are filled only when at least two saved account names exist.
            if (CoreConfig.usernameList.Count > 1)
            {
                btn_username_list_dropdown.Visibility = Visibility.Visible;
                foreach (var item in CoreConfig.usernameList)
                {
                    list_username.Items.Add(item);
                }
            }
            EnableControl(true);

            // Auto-login needs both flags, because it relies on the stored password having been
            // put into the box above.
            if (CoreConfig.rememberPassword && CoreConfig.autoSigin)
            {
                doSubmit();

                return;
            }
        }

        public void EnableControl(bool pEnable = true)
        {
            // Invoke runs synchronously on the UI thread, so the worker thread can call this and
            // the controls are updated before it continues.
            this.Dispatcher.Invoke(new Action(() =>
            {
                edit_username.IsEnabled = pEnable;
                edit_password.IsEnabled = pEnable;
                checkbox_rememberPassword.IsEnabled = pEnable;
                checkbox_autoLogin.IsEnabled = pEnable;
                btn_signin_submit.IsEnabled = pEnable;
                panel_btn_group.IsEnabled = pEnable;
            }));
        }

        public void SetMessage(string pMsg = "")
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // An empty message hides the label with Hidden, which keeps its layout space.
                label_message.Visibility = pMsg == "" ? Visibility.Hidden : Visibility.Visible;
                label_message.Content = pMsg;
            }));
        }

        public void doSubmit()
        {

            // Reads controls directly, so this must run on the UI thread; the retry path meets
            // this by calling it inside Dispatcher.Invoke.
            CoreConfig.username = edit_username.Text.Trim();
            CoreConfig.password = edit_password.Password.Trim();
            // IsChecked is bool?, and Value requires the checkbox to be checked or unchecked, not
            // indeterminate.
            CoreConfig.rememberPassword = checkbox_rememberPassword.IsChecked.Value;
            CoreConfig.autoSigin = checkbox_autoLogin.IsChecked.Value;

            // Checks run in order on trimmed text and stop at the first failure: a username of
            // "abc12" (5 characters) fails the length check, and the password is never looked at.
            if (CoreConfig.username == "")
            {
                CoreMessageHelper.Alert("请输入账号名称", "无虑包机");
                return;
            }
            else if (CoreConfig.username.Length < 6)
            {
                CoreMessageHelper.Alert("账号名称不能少于6个字符", "无虑包机");
                return;
            }
            else if (CoreConfig.password == "")
            {
                CoreMessageHelper.Alert("请输入账号密码", "无虑包机");
                return;
            }
            else if (CoreConfig.password.Length < 6)
            {
                CoreMessageHelper.Alert("账号密码不能少于6个字符", "无虑包机");
                return;
            }



            CoreLogHelper.Output($"执行登录 > {CoreConfig.username}");

            EnableControl(false);
            btn_cancel.Visibility = Visibility.Visible;
            // Both flags are cleared before the new thread starts; otherwise a cancel left over
            // from an earlier attempt would end this countdown on its first check.
            _doSubmitThreadCancel = false;
            _doSubmitTimerThreadCancel = false;
            _doSubmitThread = new Thread(doSubmitTimer);
            _doSubmitThread.Start();
        }

        private void doSubmitTimer()
        {

            // Random.Next excludes its upper bound, so the delay is 5 to 29. Starting at 5, the
            // page shows 5, 4, 3, 2, 1, 0 with a one-second sleep after each except 0. The request
            // therefore goes out about 5 seconds after the thread starts.
            var secondsLeft = new Random().Next(5, 30);
            while (true)
            {
                // A newer doSubmit has started its own countdown, so this one ends without touching the page.
                if (_doSubmitThread != Thread.CurrentThread) break;
                if (_doSubmitThreadCancel)
                {
                    SetMessage("");
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        btn_cancel.Visibility = Visibility.Collapsed;
                    }));
                    break;
                }
                SetMessage($"{secondsLeft}秒后执行登录");
                secondsLeft--;

                if (secondsLeft < 0)
                {
                    // From here on the cancel flag is no longer read, so the cancel button is
                    // hidden while the request runs.
                    SetMessage("正在执行登录...");
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        btn_cancel.Visibility = Visibility.Hidden;
                    }));

                    // Runs on this worker thread rather than the UI thread. The result is then
                    // handled inside Dispatcher.Invoke because that code touches controls and the
                    // main window.
                    var signinResponse = APIRequest.Login();

                    this.Dispatcher.Invoke(new Action(() =>
                    {

                        // 0 is the only result that leads to parsing data as LoginInfoV1. Every
                        // other value goes to the failure branch.
                        if (signinResponse.result == 0)
                        {
                            var loginInfo = CoreHelper.JsonToObject<LoginInfoV1>(signinResponse.data);
                            CoreConfig.userIdentityToken = loginInfo.Token;
                            CoreConfig.userIdentitySessionId = loginInfo.SessionId;
                            CoreConfig.deviceUniqueId = loginInfo.DeviceSign;
                            CoreConfig.deviceRemark = loginInfo.DeviceRemark;
                            CoreConfig.userDeviceId = loginInfo.DeviceId;
                            CoreConfig.userEmpowerId = loginInfo.EmpowerId;
                            CoreConfig.userEmpowerExpire = loginInfo.EmpowerExpire;
                            CoreConfig.userLineType = loginInfo.LineType;
                            CoreConfig.userLineRegions = loginInfo.LineRegions;
                            CoreConfig.userWindowLimit = loginInfo.WindowLimit;
                            CoreConfig.agentQQ = loginInfo.AgentQQ;
                            CoreConfig.userEmpowerOrder = loginInfo.EmpowerOrder;
                            CoreConfig.userEmpowerItem = loginInfo.EmpowerItem;
                            CoreConfig.userEmpowerItemName = loginInfo.EmpowerItemName;

                            CoreConfig.SetString("DeviceRemark", CoreConfig.deviceRemark);
                            CoreConfig.SetString("DeviceUniqueId", CoreConfig.deviceUniqueId);
                            // The device id is written twice: once to the default location and
                            // once to the per-account section of config.ini, for example
                            // acc_player01 for the user player01.
                            CoreConfig.SetString("DeviceUniqueId", CoreConfig.deviceUniqueId, "config.ini", $"acc_{CoreConfig.username}");
                            // With remember-password on, the account section stores the MD5 digest
                            // of the password; otherwise it stores an empty string.
                            CoreConfig.SetString("Password", (CoreConfig.rememberPassword ? CoreHelper.MD5(CoreConfig.password) : ""), "config.ini", $"acc_{CoreConfig.username}");

                            CoreConfig.AddUsernameList(CoreConfig.username);
                            CoreConfig.Save();

                            var processRuleList = CoreHelper.ProcessRuleParse(loginInfo.ProcessRules);
                            // An empty rule list leaves the earlier rules in place rather than
                            // clearing them.
                            if (processRuleList.Count > 0)
                            {
                                CoreRun.ProcessRuleList = processRuleList;
                                CoreConfig.proxyProcessNameList = processRuleList;
                                CoreConfig.SaveProxyProcessNameList();
                            }

                            // The user is marked as signed in before the keep-alive thread starts
                            // and before the main window refreshes its user display.
                            CoreRun.UserSigninState = true;
                            new Thread(CoreRun.KeepAliveInitThread).Start(0);

                            CoreRun.MainWindow.UpdateUserInfo();
                            CoreRun.MainWindow.UpdateEmpowerExpire();

                            new CoreGress();

                            // The page switch comes before CoreRun.Start, so the run page is in
                            // place when running begins.
                            CoreRun.MainWindow.PageSwitch("run");

                            CoreRun.Start();
                        }
                        else
                        {
                            // Shows the numeric result code on the page. The fuller text built in
                            // errInfo appears in a dialog only when no retry happens.
                            SetMessage(string.Format("登录失败[{0}]", signinResponse.result));
                            EnableControl(true);

                            var errInfo = "登录失败\r\n";
                            switch (signinResponse.result)
                            {
                                case APIResultStatus.UserSigninFail:
                                    errInfo += "账户名称或账户密码错误";
                                    break;
                                case APIResultStatus.DeviceOnline:
                                    errInfo += ClassExtend.TryFormat("当前设备[{0}]已经在线，如果客户端是意外结束，请30秒后重新登录\r\n如果是克隆或复制的无虑包机客户端，是否现在就清空[{0}]本地登录设备信息后重新登录？", CoreConfig.deviceRemark);
                                    break;
                                case APIResultStatus.DeviceCreateFail:
                                    errInfo += "读取或创建设备失败";
                                    break;
                                case APIResultStatus.IdentityFail:
                                    errInfo += "创建安全口令失败";
                                    break;
                                default:
                                    errInfo += signinResponse.message;
                                    break;

                            }

                            // DeviceOnline and Error restart the whole flow through doSubmit, up
                            // to 66 times, each time with fresh validation and a new random
                            // countdown. doSubmit replaces _doSubmitThread, and this thread then
                            // leaves the loop at the break below.
                            if ((signinResponse.result == APIResultStatus.DeviceOnline || signinResponse.result == APIResultStatus.Error) && doSubmitTimerTry < 66)
                            {
                                doSubmitTimerTry++;
                                doSubmit();
                                return;
                            }
                            else
                            {
                                doSubmitTimerTry = 0;
                                // Only DeviceOnline offers a choice. Confirming wipes the stored
                                // device id in both places before trying again, so the next
                                // attempt starts without a saved device id.
                                if (signinResponse.result == APIResultStatus.DeviceOnline)
                                {
                                    if (CoreMessageHelper.Confirm(errInfo, "无虑包机") == MessageBoxResult.OK)
                                    {
                                        CoreConfig.SetString("DeviceUniqueId", "");
                                        CoreConfig.SetString("DeviceUniqueId", "", "config.ini", $"acc_{CoreConfig.username}");
                                        doSubmit();
                                    }
                                }
                                else
                                {
                                    CoreMessageHelper.Error(errInfo, "无虑包机");
                                }
                            }
                        }
                    }));

                    // Reached after the single login attempt, whether it succeeded, failed or
                    // started a retry.
                    break;
                }
                Thread.Sleep(1000);
            }

        }

        private void edit_username_LostFocus(object sender, RoutedEventArgs e)
        {

        }

        private void checkbox_autoLogin_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btn_signin_submit_Click(object sender, RoutedEventArgs e)
        {

            doSubmit();
        }

        private void btn_signin_cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The worker sees these flags at its next check, within about one second. The page
                // is reset here at once, so the user does not wait for that check.
                _doSubmitThreadCancel = true;
                _doSubmitTimerThreadCancel = true;
                SetMessage("");
                btn_cancel.Visibility = Visibility.Collapsed;
                EnableControl(true);
            }
            catch
            {

            }
        }


        private void btn_username_list_dropdown_Click(object sender, RoutedEventArgs e)
        {
            list_username.Visibility = list_username.IsVisible ? Visibility.Hidden : Visibility.Visible;
        }

        private void list_username_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var username = (string)list_username.SelectedValue;
            // Reads the account's saved Password entry, which the success path writes as an MD5
            // digest or an empty string, and puts it into the password box.
            var password = CoreConfig.GetString("Password", "", 2048, "config.ini", $"acc_{username}");
            edit_username.Text = username.Trim();
            edit_password.SetPassword(password.Trim());
            list_username.Visibility = Visibility.Hidden;
        }

        private void list_username_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the list closes it with Collapsed, while the dropdown button hides it with
            // Hidden.
            list_username.Visibility = Visibility.Collapsed;
        }

        private void btn_user_reg_Click(object sender, RoutedEventArgs e)
        {
            CoreRun.MainWindow.PageSwitch("reg");
        }

        private void btn_forget_password_Click(object sender, RoutedEventArgs e)
        {
            CoreHelper.OpenUrl("http://link.example/PCClientUserForgetPassword");
        }

        private void btn_network_fix_Click(object sender, RoutedEventArgs e)
        {
            CoreHelper.ResetNetwork();
        }

        private void btn_network_check_Click(object sender, RoutedEventArgs e)
        {

        }


        public void SetAccountAndPassword(string pAccount, string pPassword)
        {
            // Marshals onto the UI thread, so callers on other threads can fill in the form.
            this.Dispatcher.Invoke(new Action(() =>
            {
                edit_username.Text = pAccount;
                edit_password.SetPassword(pPassword);
            }));
        }
    }
}
