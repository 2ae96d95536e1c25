/*
 * Registers an account in three stages: a lookup of the agent tied to CoreConfig.agentSessionId
 * when the page first loads, an SMS code sent to the entered mobile number, and the posted form.
 * Each network step runs on its own worker thread and reaches the UI through Dispatcher.Invoke. A
 * successful SMS send stores a token returned by the server and starts a countdown thread that
 * holds back another send. InputCheck refuses to submit until that token exists. The submit thread
 * posts JSON, opens the sign-in page with the credentials filled in on success, and starts itself
 * again after request errors.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using MiriDor.cores;

namespace MiriDor.pages
{
    public partial class RegPage : System.Windows.Controls.Page
    {
        //加载状态
        private bool Page_Loaded_state = false;

        //输入的账号
        private string _username = "";

        //输入的验证码
        private string _verificationCode = "";
        /// <summary>
        /// Token the server returns when the SMS is sent. It is cleared before each send, required
        /// by InputCheck and posted as smsMD5Code.
        /// </summary>
        private string _verificationCodeIssue = "";

        //输入的密码
        private string _password = "";

        //输入的再次密码
        private string _passwordConfirm = "";

        //输入的QQ
        private string _qq = "";

        //发送短信状态
        private bool sendPhoneMessageState = false;

        //发送超时计数时间
        private int sendPhoneMessageTimeoutCount = 60;

        //提交信息线程
        private Thread sendPhoneMessageTimeoutThread;

        //提交的线程尝试时间
        private int submitPostTry = 0;

        //注册服务地址，config.ini 的 UserServerAddress 为空时用官方地址
        private static string UserServer => CoreConfig.UserServerAddress != "" ? CoreConfig.UserServerAddress : "https://api.elberex.example";

        //创建
        public RegPage()
        {
            InitializeComponent();
        }

        //页面加载完成
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once; the agent lookup runs only the first time.
            if (Page_Loaded_state) return;
            Page_Loaded_state = true;

            // panel_mask covers the form until verificationAgent hides it, which it does on every
            // path.
            new Thread(new ThreadStart(verificationAgent)).Start();
        }

        //查询授权标记信息
        private void verificationAgent()
        {
            // A session id containing market_ skips the lookup and only removes the mask. On this
            // path the method never shows the agent tag or button.
            if (CoreConfig.agentSessionId.IndexOf("market_") > -1)
            {
                this.Dispatcher.Invoke(delegate
                {
                    panel_mask.Visibility = Visibility.Collapsed;
                });
                return;
            }

            // An empty session id also skips the lookup, but still reaches the block below, which
            // shows the tag if both agent values are already set in CoreConfig.
            if (CoreConfig.agentSessionId != "")
            {
                try
                {
                    // Process-wide setting that lets the following HTTPS request use TLS 1.0, 1.1
                    // or 1.2.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    using (WebClient webClient = new WebClient())
                    {
                        // The session id is escaped so that any character in it stays part of a
                        // single query value.
                        string result = webClient.DownloadString(UserServer + "/AgentInfor/GetAgentInforBySession?AgentSessionId=" + Uri.EscapeDataString(CoreConfig.agentSessionId));
                        Dictionary<string, object> resultJson = CoreHelper.JsonToObject<Dictionary<string, object>>(result);

                        string agentQQNumber = resultJson["agentQQNumber"].ToString();
                        string agentAlias = resultJson["agentAlias"].ToString();
                            // If either field is empty, only the session id is dropped, so
                            // registration later posts an empty agentSession. The stored agent
                            // values are left as they were.
                            if (agentQQNumber == "" || agentAlias == "")
                            {
                                CoreConfig.agentSessionId = "";
                            }
                            else
                            {
                                CoreConfig.agentQQNumber = agentQQNumber;
                                CoreConfig.agentAlias = agentAlias;
                            }
                    }
                }
                catch
                {
                    // A failed request, invalid JSON or a missing key clears all three values, so
                    // the page continues as if no agent were set.
                    CoreConfig.agentSessionId = "";
                    CoreConfig.agentQQNumber = "";
                    CoreConfig.agentAlias = "";
                }
            }
            this.Dispatcher.Invoke(delegate
            {
                panel_mask.Visibility = Visibility.Collapsed;

                // The tag and the agent button appear only when both values are non-empty.
                if (CoreConfig.agentQQNumber != "" && CoreConfig.agentAlias != "")
                {
                    label_agent_tag.Content = "授权代理商：" + CoreConfig.agentAlias;
                    label_agent_tag.Visibility = Visibility.Visible;
                    btn_agent_service.Visibility = Visibility.Visible;
                }
            });
        }

        //已有账号？点击立即登录
        private void btn_user_signin_Click(object sender, RoutedEventArgs e)
        {
            CoreRun.MainWindow.PageSwitch("signin");
        }

        //忘记密码？
        private void btn_forget_password_Click(object sender, RoutedEventArgs e)
        {
            CoreHelper.OpenUrl("http://link.elberex.example/PCClientUserForgetPassword");
        }

        //我要赚钱？
        private void btn_help_Click(object sender, RoutedEventArgs e)
        {
            CoreHelper.OpenUrl("http://help.elberex.example");
        }

        //联系客服
        private void btn_service_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CoreMessageHelper.Alert("将启动你本地的腾讯QQ（TIM），如果未安装\r\n可主动联系官方客服QQ：800123456\r\n每天在线服务时间：9:00-24:00", "无虑包机");
                // Opens the URI with whatever handler the system has registered for it. Any
                // failure, such as no handler being registered, is only logged.
                System.Diagnostics.Process.Start("tencent://Message/?Uin=800123456");
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "MainWindow.btn_service_Click", "", false);
            }
        }

        //联系代理商
        private void btn_agent_service_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CoreMessageHelper.Alert("将启动您本地的腾讯QQ（TIM），如果未安装\r\n可主动联系代理商QQ：" + CoreConfig.agentQQNumber, "无虑包机");
                // Same launch using the agent's number, but a failure here is ignored without
                // logging.
                System.Diagnostics.Process.Start("tencent://Message/?Uin=" + CoreConfig.agentQQNumber);
            }
            catch
            {
            }
        }

        //输入框 - 账号改变
        private void edit_username_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Runs on every keystroke. The pattern accepts 11 digits where the first is 1 and the
            // second is 3 to 9: 13 followed by nine digits enables the button, 12 followed by nine
            // digits does not.
            _username = edit_username.Text.Trim();
            //提交按钮
            if (Regex.IsMatch(_username, @"^1[3456789]\d{9}$"))
            {
                // This can re-enable the button during a countdown, so it is
                // sendPhoneMessageState, not the button state, that blocks a second send.
                btn_sendPhoneMessage.IsEnabled = true;
            }
            else btn_sendPhoneMessage.IsEnabled = false;
        }

        //发送手机验证码
        private void btn_sendPhoneMessage_Click(object sender, RoutedEventArgs e)
        {
            if (!Regex.IsMatch(_username, @"^1[3456789]\d{9}$"))
            {
                CoreMessageHelper.Warning("手机号码格式错误", "无虑包机");
                return;
            }
            // Set here on the UI thread and cleared only when the send fails or the countdown
            // ends.
            if (sendPhoneMessageState) return;
            sendPhoneMessageState = true;

            _username = edit_username.Text.Trim();
            // Clearing the previous token means a failed resend cannot leave an old token behind
            // for submitPost.
            _verificationCodeIssue = "";
            btn_sendPhoneMessage.Content = "正在发送";
            btn_sendPhoneMessage.IsEnabled = false;
            new Thread(new ThreadStart(sendPhoneMessageThread)).Start();
        }

        //发送超时时间
        private void sendPhoneMessageTimeout()
        {
            // Shares sendPhoneMessageTimeoutCount with the UI delegate. Starting from 60, the
            // button shows 59 down to 1, one second apart. On the tick that reaches 0 the count is
            // reset to 60, which the delegate and the return check both treat as finished, so
            // about 59 seconds pass before another send.
            while (true)
            {
                sendPhoneMessageTimeoutCount--;
                string msg = "{0}秒后重试".TryFormat(sendPhoneMessageTimeoutCount);
                if (sendPhoneMessageTimeoutCount == 0)
                {
                    sendPhoneMessageTimeoutCount = 60;
                    msg = "发送验证码";
                }

                // Invoke is synchronous, so the delegate sees the count exactly as it was set
                // above before the loop checks it again.
                this.Dispatcher.Invoke(delegate
                {
                    btn_sendPhoneMessage.Content = msg;
                    if (sendPhoneMessageTimeoutCount == 60)
                    {
                        sendPhoneMessageState = false;
                        btn_sendPhoneMessage.IsEnabled = true;
                    }
                });

                if (sendPhoneMessageTimeoutCount == 60) return;
                Thread.Sleep(1000);
            }
        }

        //发送手机验证码线程
        private void sendPhoneMessageThread()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (WebClient webClient = new WebClient())
                {
                    // The reply is a JSON object in which result is a status and code is the
                    // token. The send counts as successful only when result is 0 and the token is
                    // non-empty.
                    string result = webClient.DownloadString(UserServer + "/AgentInfor/SmsByPhone?Phone=" + _username);
                    Dictionary<string, object> resultJson = CoreHelper.JsonToObject<Dictionary<string, object>>(result);
                    int resultInt = resultJson["result"].TryToInt(0);
                    string resultIssue = resultJson["code"].ToString();

                    if (resultInt == 0 && resultIssue != "")
                    {
                        _verificationCodeIssue = resultIssue;

                        // The countdown thread, not this one, later re-enables the button and
                        // clears sendPhoneMessageState.
                        sendPhoneMessageTimeoutThread = new Thread(new ThreadStart(sendPhoneMessageTimeout));
                        sendPhoneMessageTimeoutThread.Start();
                    }
                    else
                    {
                        string errorMsg = "";
                        // Only statuses 1020 and 1021 get a message; any other status leaves
                        // errorMsg empty.
                        switch (resultInt)
                        {
                            case 1020:
                                errorMsg = "短信验证码发送失败\r\n手机号码已经被注册";
                                break;
                            case 1021:
                                errorMsg = "短信验证码发送失败，请重试\r\n如多次发送失败，请尝试更换手机号码";
                                break;
                        }
                        // Cleared without starting a countdown, so the user can try again
                        // immediately.
                        sendPhoneMessageState = false;

                        this.Dispatcher.Invoke(delegate
                        {
                            CoreMessageHelper.Warning(errorMsg, "无虑包机");
                            btn_sendPhoneMessage.Content = "发送短信";
                            btn_sendPhoneMessage.IsEnabled = true;
                        });

                    }
                }
            }
            catch (Exception ex)
            {
                // Network and parse errors end the same way as a refused send: the flag is
                // cleared, the button is restored and a warning is shown.
                CoreLogHelper.Exception(ex, "RegPage.sendPhoneMessageThread", "", false);
                sendPhoneMessageState = false;
                this.Dispatcher.Invoke(delegate
                {
                    CoreMessageHelper.Warning("短信验证码发送失败\r\n如多次尝试发送失败，请访问官网完成账号注册：www.elberex.example", "无虑包机");

                    btn_sendPhoneMessage.Content = "发送短信";
                    btn_sendPhoneMessage.IsEnabled = true;
                });
            }
        }

        //启用/禁用界面控件
        private void EnableControl(bool pEnable = true)
        {
            // Marshalled because submitPost calls this from a worker thread. btn_sendPhoneMessage
            // is not among the controls changed here.
            this.Dispatcher.Invoke(delegate
            {
                btn_user_signin.IsEnabled = pEnable;
                btn_forget_password.IsEnabled = pEnable;
                btn_service.IsEnabled = pEnable;
                btn_agent_service.IsEnabled = pEnable;

                edit_username.IsEnabled = pEnable;
                edit_verificationCode.IsEnabled = pEnable;
                edit_password.IsEnabled = pEnable;
                edit_passwordConfirm.IsEnabled = pEnable;
                edit_qq.IsEnabled = pEnable;
                btn_submit.IsEnabled = pEnable;
            });
        }

        //提交注册申请
        private void submitPost()
        {
            // Counts attempts across the retry threads. The outer catch starts a new thread while
            // the count is below 5.
            submitPostTry++;
            try
            {
                // The property names, spelled as they stand, become the keys of the JSON body.
                // smsMD5Code carries the token from the SMS step, and agentSession carries the
                // agent session, which may have been cleared.
                var formObject = new
                {
                    moiblePhone = _username,
                    passwordPlaintext = _password,
                    agentSession = CoreConfig.agentSessionId,
                    userReAgentSource = 0,
                    userReferNumber = "",
                    qq = _qq,
                    remark = "",
                    smsCode = _verificationCode,
                    smsMD5Code = _verificationCodeIssue,
                };

                string json = CoreHelper.JsonToString(formObject);
                string urlString = UserServer + "/BasUserInfor/PCUserRegister";

                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    byte[] postData = System.Text.Encoding.UTF8.GetBytes(json);//编码，尤其是汉字，事先要看下抓取网页的编码方式

                    using WebClient webClient = new WebClient();
                    webClient.Headers.Add("Content-Type", "application/json");//采取POST方式必须加的header，如果改为GET方式的话就去掉这句话即可


                    // WebClient throws on network failures and on HTTP error statuses. The inner
                    // catch turns those into a new exception that the retry logic handles.
                    byte[] responseData = webClient.UploadData(urlString, "POST", postData);//得到返回字符流

                    string srcString = System.Text.Encoding.UTF8.GetString(responseData);//解码

                    Dictionary<string, object> resultJson = CoreHelper.JsonToObject<Dictionary<string, object>>(srcString);
                    int resultInt = resultJson["result"].TryToInt(0);

                    string msg = "";
                    if (resultInt == 0)
                    {
                        // Switches to the sign-in page first, then fills it with the number and
                        // password just registered. The controls on this page stay disabled.
                        this.Dispatcher.Invoke(delegate
                        {
                            CoreMessageHelper.Alert("恭喜你，已成功注册ElbeRex账号","无虑包机");
                            CoreRun.MainWindow.PageSwitch("signin");
                            CoreRun.SigninPage.SetAccountAndPassword(_username, _password);
                        });
                    }
                    else 
                    {
                        // Any code other than 1022 to 1025 falls through to default and shows the
                        // number; for example, 1030 gives the unknown-error text ending in [1030].
                        switch (resultInt)
                        {
                            default: msg = "未知错误[{0}]".TryFormat(resultInt); break;
                            case 1022: msg = "无效的请求参数"; break;
                            case 1023: msg = "短信验证码错误[1]"; break;
                            case 1024: msg = "短信验证码错误[2]"; break;
                            case 1025: msg = "手机号码已经被注册"; break;
                        }

                        
                        // A refusal from the server is not retried. The count is reset and the
                        // controls are re-enabled at once so the user can correct the form.
                        submitPostTry = 0;
                        EnableControl(true);
                        this.Dispatcher.Invoke(delegate
                        {
                            btn_submit.Content = "注册";
                            CoreMessageHelper.Error("账号注册失败\r\n" + msg, "无虑包机");
                        });

                    }
                }
                catch (Exception ex)
                {
                    // Re-throwing every request or parse error sends it to the outer catch, which
                    // decides whether to retry.
                    throw new Exception("执行失败，" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Starting from a count of 0, attempts 1 to 4 show their number on the button,
                // wait 200 ms and start a new thread before this one returns. The fifth failure
                // resets the count and gives up.
                if (submitPostTry < 5)
                {
                    this.Dispatcher.Invoke(delegate
                    {
                        btn_submit.Content = "注册中({0})...".TryFormat(submitPostTry);
                    });
                    Thread.Sleep(200);
                    new Thread(new ThreadStart(submitPost)).Start();
                    return;
                }
                // Reset on this path so the next submission starts counting its attempts from zero
                // again.
                submitPostTry = 0;

                EnableControl(true);
                CoreLogHelper.Exception(ex, "RegPage.submitPost", "", false);
                this.Dispatcher.Invoke(delegate
                {
                    btn_submit.Content = "注册";
                    CoreMessageHelper.Warning("账号注册失败[500]请求错误\r\n如多次尝试注册失败，请访问官网完成账号注册：www.elberex.example", "无虑包机");
                });
            }
        }

        //检测输入
        private bool InputCheck()
        {
            // Reads every field again, so submitPost posts exactly the values that passed these
            // checks. Passwords are trimmed just like the other fields.
            _username = edit_username.Text.Trim();
            _verificationCode = edit_verificationCode.Text.Trim();
            _password = edit_password.Password.Trim();
            _passwordConfirm = edit_passwordConfirm.Password.Trim();
            _qq = edit_qq.Text.Trim();

            // Every check runs and its message is appended, so a single warning lists every
            // problem. An empty number, for example, produces both the empty message and the
            // format message.
            bool inputStatus = true;
            string inputCheckMsg = "";

            //验证用户名
            if (_username == "")
            {
                inputCheckMsg += "\r\n手机号码不能为空";
                inputStatus = false;
            }
            if (!Regex.IsMatch(_username, @"^1[3456789]\d{9}$"))
            {
                inputCheckMsg += "\r\n手机号码格式错误";
                inputStatus = false;
            }

            //验证码
            if (!Regex.IsMatch(_verificationCode, @"^\d{6}$"))
            {
                inputCheckMsg += "\r\n短信验证码格式错误，只能是6位数字";
                inputStatus = false;
            }
            // This is non-empty only after a successful SMS send on this page.
            if (_verificationCodeIssue == "")
            {
                inputCheckMsg += "\r\n请先提交发送短信";
                inputStatus = false;
            }

            //验证密码
            if (_password == "" || _password.Length < 6)
            {
                inputCheckMsg += "\r\n请输入正确的密码";
                inputStatus = false;
            }
            // Requires six to twenty letters or digits. A five-character password fails both this
            // check and the length check above.
            if (!Regex.IsMatch(_password, @"^[a-zA-Z0-9]{6,20}$"))
            {
                inputCheckMsg += "\r\n密码格式错误，只能是大小写字母和数字";
                inputStatus = false;
            }
            if (!_passwordConfirm.Equals(_password))
            {
                inputCheckMsg += "\r\n两次输入的密码不一致";
                inputStatus = false;
            }

            //验证QQ
            if (_qq == "")
            {
                inputCheckMsg += "\r\nQQ号码不能为空";
                inputStatus = false;
            }
            // Digits only, at least one; an empty value therefore fails this check as well as the
            // one above.
            if (!Regex.IsMatch(_qq, @"^\d+$"))
            {
                inputCheckMsg += "\r\nQQ号码格式错误";
                inputStatus = false;
            }

            if (!inputStatus) CoreMessageHelper.Warning("注册信息输入有误，请核实：" + inputCheckMsg, "无虑包机");
            return inputStatus;
        }

        //提交注册
        private void btn_submit_Click(object sender, RoutedEventArgs e)
        {
            // Controls are disabled before the thread starts, and submitPost re-enables them only
            // on failure.
            if (InputCheck())
            {
                EnableControl(false);

                btn_submit.Content = "注册中...";
                new Thread(new ThreadStart(submitPost)).Start();
            }
        }

    }
}
