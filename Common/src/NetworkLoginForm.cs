/*
 * Collects a username and password, connects to the server address and port from NetworkConfig,
 * and then either logs in or registers and then logs in on the same connection. On success the
 * connected client is exposed through Client and the form closes with OK. ConnectClient races the
 * connection against a five-second delay; on timeout, refusal or exception it disposes the client
 * and returns null, leaving the status label describing why. SetBusy disables Login and Register
 * while an attempt is pending, and every failure path turns them back on. LayoutControls and
 * OnPaint both anchor on a third of the client height, so the painted captions line up with the
 * text boxes.
 */
using System.Drawing.Drawing2D;
using Common.Networking;
using Common.Protocol;

namespace Common;

/// <summary>
/// A login/register form that lets the player connect to CHServer
/// and authenticate.
/// </summary>
public sealed class NetworkLoginForm : Form
{
    /// <summary>
    /// Controls are created once in the constructor; only their bounds change later, in
    /// LayoutControls.
    /// </summary>
    private readonly TextBox _usernameBox;
    private readonly TextBox _passwordBox;
    private readonly Button _loginButton;
    private readonly Button _registerButton;
    private readonly Button _backButton;
    private readonly Label _statusLabel;

    /// <summary>
    /// The authenticated network client, available after successful login.
    /// </summary>
    public NetworkClient? Client { get; private set; }

    public NetworkLoginForm()
    {
        Text = GameInfo.Title + " - Network Login";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        _usernameBox = new TextBox
        {
            Width = 260,
            BackColor = Color.FromArgb(30, 50, 70),
            ForeColor = Color.White,
        };
        _passwordBox = new TextBox
        {
            Width = 260,
            UseSystemPasswordChar = true,
            BackColor = Color.FromArgb(30, 50, 70),
            ForeColor = Color.White,
        };
        _statusLabel = new Label
        {
            ForeColor = Color.FromArgb(255, 200, 200),
            Text = "",
        };

        _loginButton = MenuStyleHelper.CreateStyledButton("Login");
        _registerButton = MenuStyleHelper.CreateStyledButton("Register");
        _backButton = MenuStyleHelper.CreateStyledButton("Back");

        // DoLogin does not re-enable the buttons when it throws, so this catch shows the message
        // and calls SetBusy(false) itself; it also keeps the exception from escaping the async
        // event handler onto the UI thread.
        _loginButton.Click += async (_, _) =>
        {
            try { await DoLogin(); }
            catch (Exception ex) { _statusLabel.Text = "Error: " + ex.Message; SetBusy(false); }
        };
        _registerButton.Click += async (_, _) =>
        {
            try { await DoRegister(); }
            catch (Exception ex) { _statusLabel.Text = "Error: " + ex.Message; SetBusy(false); }
        };
        // Back leaves Client null and returns Cancel, so the caller gets no connection.
        _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.Add(_usernameBox);
        Controls.Add(_passwordBox);
        Controls.Add(_loginButton);
        Controls.Add(_registerButton);
        Controls.Add(_backButton);
        Controls.Add(_statusLabel);

        MenuStyleHelper.SetupMenuNavigation(this, _loginButton, _registerButton, _backButton);
        MenuStyleHelper.EnableBackgroundAnimation(this);
        // All bounds are computed from ClientSize, so every resize repositions the controls.
        Resize += (_, _) => LayoutControls();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Layout runs again here so the first placement uses the size of the shown, maximized
        // window.
        LayoutControls();
        _usernameBox.Focus();
    }

    private void LayoutControls()
    {
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        int centerX = w / 2;
        int fieldWidth = 260;
        // Example at 1920x1080: buttonWidth = max(180, 384) = 384, buttonHeight = max(44, 77) =
        // 77, and the username box starts at y = 360.
        int buttonWidth = Math.Max(180, w / 5);
        int buttonHeight = Math.Max(44, h / 14);
        int y = h / 3;

        _usernameBox.SetBounds(centerX - fieldWidth / 2, y, fieldWidth, 28);
        y += 60;
        _passwordBox.SetBounds(centerX - fieldWidth / 2, y, fieldWidth, 28);
        y += 50;
        // Login and Register sit side by side with a 20-pixel gap centred on centerX.
        _loginButton.SetBounds(centerX - buttonWidth - 10, y, buttonWidth, buttonHeight);
        _registerButton.SetBounds(centerX + 10, y, buttonWidth, buttonHeight);
        y += buttonHeight + 20;
        _backButton.SetBounds(centerX - buttonWidth / 2, y, buttonWidth, buttonHeight);
        y += buttonHeight + 10;
        _statusLabel.SetBounds(centerX - 200, y, 400, 24);
    }

    private async Task DoLogin()
    {
        // Only the username is trimmed; spaces in the password are kept and sent as typed.
        string username = _usernameBox.Text.Trim();
        string password = _passwordBox.Text;
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            _statusLabel.Text = "Please enter username and password.";
            return;
        }

        SetBusy(true, "Connecting...");
        var client = await ConnectClient();
        // ConnectClient has already written the reason to the status label, so this path only
        // re-enables the buttons.
        if (client == null) { SetBusy(false); return; }

        _statusLabel.Text = "Logging in...";
        var response = await client.LoginAsync(username, password);
        if (response.Success)
        {
            // Ownership of the connected client passes to the caller through Client; it is not
            // disposed here.
            Client = client;
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            _statusLabel.Text = response.Message ?? "Login failed.";
            // Each failed attempt disposes its connection, so the next click opens a fresh one.
            client.Dispose();
            SetBusy(false);
        }
    }

    private async Task DoRegister()
    {
        string username = _usernameBox.Text.Trim();
        string password = _passwordBox.Text;
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            _statusLabel.Text = "Please enter username and password.";
            return;
        }

        SetBusy(true, "Connecting...");
        var client = await ConnectClient();
        if (client == null) { SetBusy(false); return; }

        _statusLabel.Text = "Registering...";
        var registerResponse = await client.RegisterAsync(username, password);
        if (registerResponse.Success)
        {
            _statusLabel.Text = "Logging in...";
            // After a successful registration the same connection logs in, so the player lands in
            // the menu without a second click.
            var loginResponse = await client.LoginAsync(username, password);
            if (loginResponse.Success)
            {
                Client = client;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            _statusLabel.Text = loginResponse.Message ?? "Login failed.";
        }
        else
        {
            _statusLabel.Text = registerResponse.Message ?? "Registration failed.";
        }

        // Reached when registration fails or when the follow-up login fails; both paths release
        // the connection.
        client.Dispose();
        SetBusy(false);
    }

    private void SetBusy(bool busy, string? message = null)
    {
        _loginButton.Enabled = !busy;
        _registerButton.Enabled = !busy;
        // A null message leaves the current status text alone, so an error written just before
        // SetBusy(false) stays visible.
        if (message != null) _statusLabel.Text = message;
    }

    private async Task<NetworkClient?> ConnectClient()
    {
        string serverAddress = NetworkConfig.ServerAddress;
        int serverPort = NetworkConfig.ServerPort;
        var client = new NetworkClient();
        try
        {
            // Task.WhenAny returns whichever task finishes first; the delay does not cancel the
            // connect call, the client is disposed instead.
            var connectTask = client.ConnectAsync(serverAddress, serverPort);
            var timeoutTask = Task.Delay(5000);
            var completed = await Task.WhenAny(connectTask, timeoutTask);
            if (completed == timeoutTask)
            {
                _statusLabel.Text = "Connection timed out. Make sure CHServer is running.";
                client.Dispose();
                return null;
            }
            // connectTask has already completed here, so this await yields its result at once or
            // rethrows its exception into the catch below.
            if (!await connectTask)
            {
                _statusLabel.Text = "Cannot connect to server. Make sure CHServer is running.";
                client.Dispose();
                return null;
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Connection error: " + ex.Message;
            client.Dispose();
            return null;
        }
        return client;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

        // The title scales with width: at 1920 pixels it is 1920 / 24 = 80 pixels, never below 24.
        float titleSize = Math.Max(24f, ClientSize.Width / 24f);
        using Font titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        string titleText = "NETWORK LOGIN";
        SizeF titleSizeF = g.MeasureString(titleText, titleFont);
        using SolidBrush titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
        g.DrawString(titleText, titleFont, titleBrush,
            (ClientSize.Width - titleSizeF.Width) / 2f,
            ClientSize.Height * 0.12f);

        // Labels
        using Font labelFont = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
        using SolidBrush labelBrush = new SolidBrush(Color.FromArgb(180, 190, 200));
        int centerX = ClientSize.Width / 2;
        int fieldWidth = 260;
        // These positions mirror LayoutControls: the username box is at h/3 with its caption 20
        // pixels above, and the password box is at h/3 + 60 with its caption at h/3 + 40.
        g.DrawString("Username:", labelFont, labelBrush,
            centerX - fieldWidth / 2, ClientSize.Height / 3 - 20);
        g.DrawString("Password:", labelFont, labelBrush,
            centerX - fieldWidth / 2, ClientSize.Height / 3 + 40);
    }
}
