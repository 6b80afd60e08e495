/*
 * Lists the signed-in account's events, lets the user create, copy or edit them, and opens a
 * capture window for the chosen one. The api field holds the current session: sign-in, sign-out
 * and the startup handler replace or clear it. Sync and Start copy it to a local and compare it
 * again after each await, so results belonging to a replaced session are dropped. Sync refreshes
 * the list and then flushes the upload queue. A 30-second timer also flushes the queue and shares
 * the syncing flag with Sync, so the two never overlap.
 */
using System.Text.Json.Nodes;

namespace LedMirror;

public sealed class MainForm : Form
{
    /// <summary>
    /// Null while signed out; every action checks it before touching the server.
    /// </summary>
    CloudClient? api;
    readonly UploadQueue queue = new();
    readonly Printing printing = new();
    readonly ListBox events = new ListBox { Dock = DockStyle.Fill, BackColor = Theme.Surface, ForeColor = Color.White, BorderStyle = BorderStyle.None, ItemHeight = 48, Font = new Font("Segoe UI", 20F) };
    readonly Label status = Theme.Label("Entre com sua conta LedBooth para começar.");
    readonly Label account = Theme.Label("");
    readonly System.Windows.Forms.Timer retry = new System.Windows.Forms.Timer { Interval = 30000 };
    /// <summary>
    /// syncing keeps Sync and the timer's queue flush from running together; starting stops a
    /// second Start while one is still fetching.
    /// </summary>
    bool syncing, starting;

    public MainForm()
    {
        Text = "Meus eventos · LedBooth";
        Size = new Size(1150, 800); MinimumSize = new Size(800, 600); Theme.Apply(this);
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16), BackColor = Theme.Surface };
        top.Controls.Add(new Label { Text = "Meus eventos", ForeColor = Theme.Neon, Font = new Font("Segoe UI", 24, FontStyle.Bold), AutoSize = true, Margin = new Padding(6, 10, 30, 10) });
        top.Controls.Add(account);
        top.Controls.Add(Theme.Button("Entrar / trocar conta", async (_, _) => await SignIn()));
        // Logout errors are swallowed so the local session is forgotten even when offline; photos
        // stored on disk are not touched.
        top.Controls.Add(Theme.Button("Sair", async (_, _) => { if (api is null) return; try { await api.Request(HttpMethod.Post, "/api/auth/logout", new JsonObject()); } catch { } Store.ForgetSession(); api = null; events.Items.Clear(); account.Text = ""; status.Text = "Sessão encerrada. As fotos continuam salvas neste computador."; }));
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12) };
        tools.Controls.Add(Theme.Button("+ Criar evento", (_, _) => Edit(null)));
        // The copy gets a new upper-case id, and each asset path or layout background that starts
        // with the old id's media prefix is moved under the new id, e.g. OLD/media/a.jpg becomes
        // NEW/media/a.jpg; other paths are kept as they are.
        tools.Controls.Add(Theme.Button("Copiar evento", (_, _) => { if (events.SelectedItem is not EventRecord old) return; var copy = old.Event.DeepClone().AsObject(); copy["id"] = Guid.NewGuid().ToString().ToUpperInvariant(); copy["name"] = JsonModel.Text(copy, "name") + " (cópia)"; copy["createdAt"] = JsonModel.CreatedNow(); var copiedAssets = (JsonArray)old.Assets.DeepClone(); foreach (var (asset, key) in copiedAssets.Select(a => (a, "path")).Concat(JsonModel.Layouts(copy).Select(l => (l, "background")))) { var path = JsonModel.Text(asset, key); var prefix = old.Id.ToUpperInvariant() + "/media/"; if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) asset![key] = JsonModel.Text(copy, "id") + "/media/" + path[prefix.Length..]; } Edit(new EventRecord(JsonModel.Text(copy, "id"), 0, copy, copiedAssets)); }));
        tools.Controls.Add(Theme.Button("Editar evento", (_, _) => Edit(events.SelectedItem as EventRecord)));
        tools.Controls.Add(Theme.Button("Sincronizar", async (_, _) => await Sync()));
        tools.Controls.Add(Theme.Button("Configurar impressora", (_, _) => { try { printing.Configure(this); } catch (Exception ex) { Theme.Error(ex); } }));
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(16) };
        bottom.Controls.Add(Theme.Button("INICIAR EVENTO", async (_, _) => { if (api is null || events.SelectedItem is not EventRecord chosen) { MessageBox.Show("Entre na conta e selecione um evento."); return; } await Start(chosen); }, true));
        bottom.Controls.Add(Theme.Button("Minha conta no site", (_, _) => LoginForm.OpenSite("/")));
        bottom.Controls.Add(status);
        // The fill list is added first so it is docked last and only takes the space the top and
        // bottom panels leave.
        Controls.Add(events); Controls.Add(tools); Controls.Add(top); Controls.Add(bottom);
        events.DoubleClick += async (_, _) => { if (api is not null && events.SelectedItem is EventRecord selected) await Start(selected); };
        // With a saved session the list syncs at once; without one, the sign-in dialog opens as
        // soon as the window appears.
        Shown += async (_, _) => { var saved = Store.Session(); if (saved is not null) { api = new CloudClient(saved); account.Text = saved.Email; await Sync(); } else await SignIn(); };
        // Only retries pending uploads, skipping the tick while a Sync or an earlier tick holds
        // the flag; failures go to the status line instead of a dialog.
        retry.Tick += async (_, _) => { if (api is null || syncing) return; syncing = true; try { var n = await queue.Sync(api); if (n > 0) status.Text = $"{n} montagem(ns) enviada(s)."; } catch (Exception ex) { status.Text = "Envio pendente: " + ex.Message; } finally { syncing = false; } };
        retry.Start();
        FormClosed += (_, _) => retry.Dispose();
    }

    async Task SignIn()
    {
        using var login = new LoginForm();
        // Cancelling keeps the previous session and list.
        if (login.ShowDialog(this) != DialogResult.OK || login.Session is null) return;
        // The list is cleared first so the old account's events never stay visible if this sync is
        // skipped or fails.
        api = new CloudClient(login.Session); account.Text = login.Session.Email; events.Items.Clear(); await Sync();
    }

    async Task Sync()
    {
        var client = api;
        if (client is null || syncing) return;
        syncing = true; status.Text = "Sincronizando eventos e fotos…";
        try
        {
            var records = EventRecord.InCreationOrder(await client.Events());
            // The account changed while fetching, so these events are discarded; the finally block
            // decides whether to sync again.
            if (!ReferenceEquals(api, client)) return;
            events.Items.Clear();
            foreach (var item in records) events.Items.Add(item);
            if (records.Count > 0) events.SelectedIndex = 0;
            // Uploads run only after the list is shown, so a slow queue does not delay it.
            int sent = await queue.Sync(client);
            status.Text = $"{records.Count} evento(s) · {sent} envio(s) concluído(s).";
        }
        catch (Exception ex) { status.Text = ex.Message; Theme.Error(ex); }
        // A sign-in during the await found syncing set and returned, so the new account syncs now.
        finally { syncing = false; if (!ReferenceEquals(api, client)) await Sync(); }
    }

    async Task Start(EventRecord chosen)
    {
        var client = api;
        if (client is null || starting) return;
        starting = true;
        EventRecord record = chosen;
        try
        {
            status.Text = "Buscando a versão mais nova do evento…";
            // Refetches so capture uses the newest copy of the event; if the event is gone or the
            // fetch fails, the listed record is used.
            var fresh = EventRecord.InCreationOrder(await client.Events());
            if (!ReferenceEquals(api, client)) return;
            var latest = fresh.FirstOrDefault(x => x.Id == chosen.Id);
            if (latest is not null)
            {
                record = latest;
                int position = events.Items.IndexOf(chosen);
                if (position >= 0) events.Items[position] = latest;
            }
            status.Text = "";
        }
        catch (Exception ex)
        {
            status.Text = "Sem conexão: usando o evento salvo na lista. " + ex.Message;
        }
        finally { starting = false; }
        // Reached after a failed refresh too, but not when the account changed mid-fetch, because
        // that return leaves the method.
        using var form = new CaptureForm(client, record, queue, printing);
        form.ShowDialog(this);
    }

    /// <summary>
    /// A session is required first; a new event gets a fresh upper-case id and a default model, and
    /// a sync follows only when the editor returns OK.
    /// </summary>
    async void Edit(EventRecord? record)
    {
        if (api is null) { await SignIn(); if (api is null) return; }
        record ??= new EventRecord(Guid.NewGuid().ToString().ToUpperInvariant(), 0, JsonModel.NewEvent(), new JsonArray());
        // Writes the record id into the event JSON so both agree before editing.
        record.Event["id"] = record.Id;
        using var editor = new EventEditor(api!, record);
        if (editor.ShowDialog(this) == DialogResult.OK) await Sync();
    }
}
