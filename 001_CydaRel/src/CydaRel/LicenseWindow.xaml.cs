/*
 * Shows the current licence status and runs the account actions through the gate's
 * LicenseService: log in, register, recharge a code, change the password, unbind an account from
 * its computer, log out, and read the announcements (loaded when their tab is first opened). Each
 * call runs off the UI thread with the window disabled; a LicenseException is shown as a message.
 * Every action that changes the licence applies the new status through LicenseGate.
 */
using System.Windows;
using System.Windows.Controls;
using TortaRia.LicenseClient.Core;

namespace CydaRel;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Set on the first switch to the announcements tab, before the load starts, so LoadNews runs
    /// at most once per window; a failed load is not retried by switching tabs again.
    /// </summary>
    private bool _newsLoaded;

    public LicenseWindow()
    {
        InitializeComponent();
        var service = LicenseGate.Service;
        // The saved session's user name comes first; when none is stored, the legacy machine user
        // name fills the box.
        UserBox.Text = service.State.Username.Length > 0 ? service.State.Username : MachineIdentity.LegacyUsername();
        ServerText.Text = "授权服务器：" + (service.ServerUrl.Length > 0 ? service.ServerUrl : "未设置（" + LicenseGate.ServerSetting + "）")
                          + "　机器码：" + service.MachineCode;
        ShowStatus();
        // Keeps the status lines in step with any Apply made elsewhere while this window is open;
        // the handler is removed on close because LicenseGate is static and would otherwise keep
        // the closed window reachable.
        LicenseGate.Changed += ShowStatus;
        Closed += (_, _) => LicenseGate.Changed -= ShowStatus;
        Tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged also bubbles up from controls inside the tabs, so only the tab
            // control's own change counts.
            if (e.Source == Tabs && Tabs.SelectedItem == NewsTab && !_newsLoaded)
            {
                _newsLoaded = true;
                LoadNews();
            }
        };
    }

    private void ShowStatus()
    {
        StatusText.Text = LicenseGate.Current.Text;
        StatusText.Foreground = LicenseGate.Current.CanWrite ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.Firebrick;
        DetailText.Text = LicenseGate.Current.Detail;
    }

    /// <summary>在后台跑一个授权调用；出错就提示，返回 false</summary>
    private async Task<bool> Run(Action action)
    {
        // Disabling the whole window blocks a second click while the call runs in the background;
        // the finally block re-enables it on success and failure alike.
        IsEnabled = false;
        try
        {
            await Task.Run(action);
            return true;
        }
        catch (LicenseException ex)
        {
            // Only a LicenseException becomes a message and a false result; other exceptions
            // propagate out of the awaited task.
            MessageBox.Show(this, ex.DisplayMessage, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>调用后再联网校验一次，把结果用到全程序</summary>
    private async Task RunAndCheck(Action action)
    {
        LicenseResult? result = null;
        // The check runs in the same background task right after the action, so the UI thread
        // never waits on the network; the status is applied only when both steps succeed and a
        // result came back.
        if (await Run(() => { action(); result = LicenseGate.Service.Check(); }) && result != null)
            LicenseGate.Apply(LicenseGate.From(result));
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        bool mustChange = false;
        string password = PasswordBox.Password;
        string user = UserBox.Text;
        // Login reports whether the server demands a new password; the value is set inside the
        // background lambda and read only after Run has finished.
        if (!await Run(() => mustChange = LicenseGate.Service.Login(user, password)))
            return;
        if (mustChange)
        {
            // In that case the gate shows the password-change text, the old password is carried
            // over and the password tab opens instead of an online check.
            LicenseGate.Apply(LicenseGate.From(LicenseResult.Fail("password-change-required", LicenseException.MessageFor("password_change_required"))));
            OldPasswordBox.Password = password;
            Tabs.SelectedItem = PasswordTab;
            return;
        }
        // An empty action makes RunAndCheck just run the online check after the login.
        await RunAndCheck(() => { });
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        string user = NewUserBox.Text, password = NewUserPasswordBox.Password;
        string adminCode = AdminCodeBox.Text, displayName = DisplayNameBox.Text, company = CompanyBox.Text;
        if (!await Run(() => LicenseGate.Service.Register(user, password, adminCode, displayName, company)))
            return;
        MessageBox.Show(this, "注册成功，请登录。", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        // The trimmed name and the same password are put on the login tab, so the user only has to
        // press log in.
        UserBox.Text = user.Trim();
        PasswordBox.Password = password;
        Tabs.SelectedItem = LoginTab;
    }

    private async void Recharge_Click(object sender, RoutedEventArgs e)
    {
        string code = CodeBox.Text;
        LicenseResult? result = null;
        // Recharge returns its own result, so it is applied directly without a further check, and
        // the code box is cleared only on success.
        if (await Run(() => result = LicenseGate.Service.Recharge(code)) && result != null)
        {
            LicenseGate.Apply(LicenseGate.From(result));
            CodeBox.Clear();
        }
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        string oldPassword = OldPasswordBox.Password, newPassword = NewPasswordBox.Password;
        await RunAndCheck(() => LicenseGate.Service.ChangePassword(oldPassword, newPassword));
        // The password boxes are cleared whether or not the change succeeded.
        OldPasswordBox.Clear();
        NewPasswordBox.Clear();
    }

    private async void Unbind_Click(object sender, RoutedEventArgs e)
    {
        string user = UserBox.Text, password = PasswordBox.Password;
        if (MessageBox.Show(this, "解除账号“" + user.Trim() + "”和电脑的绑定？", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The user and password typed on the login tab are what the unbind sends.
        await RunAndCheck(() => LicenseGate.Service.Unbind(user, password));
    }

    /// <summary>
    /// Logout is followed by an online check whose result is applied to the whole program.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
        => await RunAndCheck(LicenseGate.Service.Logout);

    private async void LoadNews()
    {
        // Starts empty, so a failed load, already reported by Run, shows the no-announcements
        // text.
        IReadOnlyList<string> items = [];
        await Run(() => items = LicenseGate.Service.Announcements());
        NewsBox.Text = items.Count > 0 ? string.Join("\n\n", items) : "暂无公告。";
    }
}
