/*
 * Builds a fixed-size WinForms dialog whose fields are read on each button click and passed to one
 * shared PersonalCenterAccountStore instance, created with the form. Every action handler sends
 * the current field texts to a store method, ignores its return value and passes only the out
 * message to ShowResult. ShowResult sets the status label and then re-reads the store's login
 * summary. The constructor must build the controls before the first summary refresh, because
 * RefreshSummary writes to a label that BuildLayout creates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Core.PersonalCenter
{
    /// <summary>
    /// Login, registration and password reset over PersonalCenterAccountStore. Every action shows
    /// the store's message in the status line unchanged and refreshes the login summary; nothing
    /// pops up a message box. Registration and password reset need a code from "获取验证码" first.
    /// </summary>
    public sealed class PersonalCenterLoginDialog : Form
    {
        /// <summary>
        /// One store per dialog supplies the prefilled email, handles every action and provides the
        /// summary text.
        /// </summary>
        private readonly PersonalCenterAccountStore _accountStore = new PersonalCenterAccountStore();
        private TextBox _emailTextBox;
        private TextBox _passwordTextBox;
        private TextBox _confirmPasswordTextBox;
        private TextBox _codeTextBox;
        private CheckBox _rememberCheckBox;
        private Label _statusLabel;
        private Label _summaryLabel;

        public PersonalCenterLoginDialog()
        {
            Text = "奕辰建筑 - 账号登录";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 330);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Reversing these two calls would dereference a null _summaryLabel.
            BuildLayout();
            RefreshSummary();
        }

        private void BuildLayout()
        {
            _emailTextBox = AddField("邮箱", "emailTextBox", 18, false);
            // The email box starts with the store's last email, so a remembered address needs no
            // retyping.
            _emailTextBox.Text = _accountStore.GetLastEmail();
            _passwordTextBox = AddField("密码", "passwordTextBox", 54, true);
            _confirmPasswordTextBox = AddField("确认密码", "confirmPasswordTextBox", 90, true);
            _codeTextBox = AddField("验证码", "codeTextBox", 126, false);
            // At 160 wide the box spans x 110 to 270, leaving a 20 px gap before the request
            // button at x 290 on the same row.
            _codeTextBox.Width = 160;
            // This caps typed input at six characters.
            _codeTextBox.MaxLength = 6;

            AddButton("获取验证码", "requestCodeButton", 290, 124, 140, RequestCode);

            _rememberCheckBox = new CheckBox
            {
                Name = "rememberCheckBox",
                Text = "记住邮箱",
                Checked = true,
                Location = new Point(110, 160),
                Size = new Size(120, 24)
            };
            Controls.Add(_rememberCheckBox);

            AddButton("登录", "loginButton", 18, 192, 96, Login);
            AddButton("注册", "registerButton", 122, 192, 96, Register);
            AddButton("重置密码", "resetButton", 226, 192, 96, ResetPassword);
            // AddButton wires the form's Close as this button's action.
            var closeButton = AddButton("关闭", "closeButton", 342, 192, 100, Close);
            closeButton.DialogResult = DialogResult.Cancel;
            // Setting CancelButton makes Esc close the dialog, and the dialog result is Cancel.
            CancelButton = closeButton;

            _statusLabel = new Label
            {
                Name = "statusLabel",
                Location = new Point(18, 232),
                Size = new Size(424, 40),
                ForeColor = Color.FromArgb(180, 60, 40)
            };
            Controls.Add(_statusLabel);

            _summaryLabel = new Label
            {
                Name = "summaryLabel",
                Location = new Point(18, 276),
                Size = new Size(424, 44),
                ForeColor = Color.FromArgb(86, 86, 86)
            };
            Controls.Add(_summaryLabel);
        }

        /// <summary>
        /// Adds a caption label and a text box on the same row; the label is shifted 3 px down so
        /// its text lines up with the box. Rows are placed at y 18, 54, 90 and 126, which is 36 px
        /// apart, and each box ends at x 442, the same right edge as the status and summary labels
        /// (18 + 424).
        /// </summary>
        private TextBox AddField(string caption, string name, int y, bool isPassword)
        {
            Controls.Add(new Label
            {
                Text = caption,
                Location = new Point(18, y + 3),
                Size = new Size(88, 22)
            });

            var textBox = new TextBox
            {
                Name = name,
                Location = new Point(110, y),
                Size = new Size(332, 24)
            };
            if (isPassword)
            {
                textBox.PasswordChar = '*';
            }

            Controls.Add(textBox);
            return textBox;
        }

        /// <summary>
        /// The click handler discards sender and event args, so each action runs without arguments;
        /// buttons are all 30 px high.
        /// </summary>
        private Button AddButton(string text, string name, int x, int y, int width, Action action)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 30)
            };
            button.Click += (_, __) => action();
            Controls.Add(button);
            return button;
        }

        private void Login()
        {
            // The remember flag is passed through, so the store decides whether to keep the email;
            // the bool result is not used.
            _accountStore.TryLogin(_emailTextBox.Text, _passwordTextBox.Text, _rememberCheckBox.Checked, out string message);
            ShowResult(message);
        }

        /// <summary>
        /// The code goes out by mail only; when no mail server is configured or sending fails, the
        /// store's message says so and is shown as it is.
        /// </summary>
        private void RequestCode()
        {
            // The second out value is discarded; only the message reaches the dialog.
            _accountStore.TryRequestRegisterVerificationCode(_emailTextBox.Text, out _, out string message);
            ShowResult(message);
        }

        private void Register()
        {
            _accountStore.TryRegister(_emailTextBox.Text, _codeTextBox.Text, _passwordTextBox.Text, _confirmPasswordTextBox.Text, out string message);
            ShowResult(message);
        }

        private void ResetPassword()
        {
            _accountStore.TryResetPassword(_emailTextBox.Text, _codeTextBox.Text, _passwordTextBox.Text, _confirmPasswordTextBox.Text, out string message);
            ShowResult(message);
        }

        private void ShowResult(string message)
        {
            // A null message clears the status line instead of leaving old text.
            _statusLabel.Text = message ?? string.Empty;
            RefreshSummary();
        }

        private void RefreshSummary()
        {
            // The summary is read again after each action, so it shows the store's state after
            // that action.
            _summaryLabel.Text = _accountStore.GetLoginStatusSummary();
        }
    }
}
