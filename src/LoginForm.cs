/*
 * Shows a modal email and password sign-in dialog. Clicking the login button, or pressing Enter,
 * calls CloudClient.Login with the trimmed email. On success it saves the session with
 * Store.SaveSession, exposes it through Session and closes with DialogResult.OK. Any failure is
 * shown through Theme.Error and the form stays open. A second button opens the account website in
 * the browser.
 */
namespace LedMirror;

/// Same email/password sign-in as the event editor: every machine login is a user-cloud
/// account, so events and logos follow the user instead of the computer.
public sealed class LoginForm : Form
{
    /// <summary>
    /// Stays null until a login succeeds, so callers read it only after an OK result.
    /// </summary>
    public LoginSession? Session { get; private set; }

    public LoginForm()
    {
        Text = "Entrar · RalnoRio Espelho";
        ClientSize = new(440, 420);
        Theme.Apply(this);
        var flow = Theme.Flow();
        flow.Controls.Add(new Label { Text = "RALNORIO ESPELHO", Font = new("Segoe UI", 22, FontStyle.Bold), ForeColor = Theme.Neon, AutoSize = true, Margin = new(5, 20, 5, 20) });
        var email = Theme.Input(""); email.Width = 380;
        var password = Theme.Input(""); password.Width = 380; password.UseSystemPasswordChar = true;
        flow.Controls.Add(Theme.Label("E-mail da sua conta RalnoRio"));
        flow.Controls.Add(email);
        flow.Controls.Add(Theme.Label("Senha"));
        flow.Controls.Add(password);
        var login = Theme.Button("Entrar", null, true);
        login.Click += async (_, _) =>
        {
            // Disabling the button stops a second login from starting while the first is still
            // awaited.
            login.Enabled = false;
            // Session is set and saved before the dialog closes, so a failure in Login leaves
            // Session unchanged.
            try { Session = await CloudClient.Login(email.Text.Trim(), password.Text, null); password.Clear(); Store.SaveSession(Session); DialogResult = DialogResult.OK; Close(); }
            catch (Exception ex) { Theme.Error(ex); }
            finally { if (!IsDisposed) login.Enabled = true; }
        };
        flow.Controls.Add(login);
        flow.Controls.Add(Theme.Button("Criar conta / recuperar acesso", (_, _) => OpenSite("/"), false));
        Controls.Add(flow);
        AcceptButton = login;
    }

    /// <summary>
    /// The path is appended to a fixed base address, and UseShellExecute makes Windows open it in
    /// the default browser.
    /// </summary>
    public static void OpenSite(string path) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://mirror-account.example" + path) { UseShellExecute = true });
}
