using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Taltedex;

sealed partial class MainWindow : Form
{
    private readonly ComboBox picker = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 238, AccessibleName = "Проект" };
    private readonly TextBox code = new() { Width = 120, MaxLength = 32, AccessibleName = "Код входа" };
    private readonly Label instructions = Label("", 10, Muted, 570);
    private readonly Label message = Label("", 10, Muted, 570);
    private readonly Label accountLabel = Label("Выберите проект", 14, Ink, 570, FontStyle.Bold);
    private readonly Label vpnLabel = Label("VPN выключен", 14, Ink, 570, FontStyle.Bold);
    private readonly Label vpnHint = Label("", 10, Muted, 570);
    private readonly Button signIn = Button("Войти", true);
    private readonly Button refresh = Button("Обновить статус");
    private readonly Button signOut = Button("Выйти на этом ПК");
    private readonly Button connect = Button("Подключить", true);
    private readonly Button disconnect = Button("Отключить");
    private readonly LinkLabel bot = new() { Text = "Открыть бота", AutoSize = true };
    private readonly LinkLabel cabinet = new() { Text = "Открыть кабинет", AutoSize = true };
    private readonly FlowLayoutPanel signInPanel;
    private readonly ProfileStore store = new();
    private readonly AccountApi api = new();
    private readonly VpnEngine engine = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly System.Windows.Forms.Timer health = new() { Interval = 500 };
    private Tenant? tenant;
    private Profile? profile;
    private Account? account;
    private Task? operation;
    private bool connected;
    private bool closing;
    private bool closeReady;

    private static readonly Color Ink = Color.FromArgb(22, 34, 34);
    private static readonly Color Muted = Color.FromArgb(74, 93, 92);
    private static readonly Color Accent = Color.FromArgb(19, 97, 78);
    private static readonly Color Paper = Color.FromArgb(244, 248, 247);

    internal MainWindow()
    {
        Text = Program.Title;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(630, 565);
        MinimumSize = new Size(620, 520);
        BackColor = Paper;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;

        var root = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(26, 20, 26, 18),
        };
        Controls.Add(root);
        root.Controls.Add(Label("Taltedex", 27, Ink, style: FontStyle.Bold));
        root.Controls.Add(Label("VPN для Windows", 11, Muted));
        root.Controls.Add(Row(Label("Проект", 11, Ink, style: FontStyle.Bold), picker));
        root.Controls.Add(accountLabel);
        signInPanel = Column(instructions, Row(bot, cabinet), Row(code, signIn));
        root.Controls.Add(signInPanel);
        root.Controls.Add(Row(refresh, signOut));
        root.Controls.Add(message);
        var divider = new Panel { Height = 1, Width = 550, BackColor = Color.FromArgb(198, 218, 211), Margin = new Padding(2, 12, 0, 10) };
        root.Controls.Add(divider);
        root.Controls.Add(vpnLabel);
        root.Controls.Add(vpnHint);
        root.Controls.Add(Row(connect, disconnect));
        root.Controls.Add(Label($"Версия {typeof(MainWindow).Assembly.GetName().Version?.ToString(3)} · Windows x64", 9, Muted));

        // The message needs a native handle, so it is sent once the handle exists.
        code.HandleCreated += (_, _) =>
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) SendMessage(code.Handle, 0x1501, (IntPtr)1, "Код из 6 символов");
        };
        code.CharacterCasing = CharacterCasing.Upper;
        code.TextChanged += (_, _) => UpdateControls();
        code.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || !signIn.Enabled) return;
            // Suppressing the key press keeps the Enter keystroke from reaching the text box.
            e.SuppressKeyPress = true;
            signIn.PerformClick();
        };
        picker.Items.AddRange(Tenant.All);
        picker.SelectedIndexChanged += (_, _) =>
        {
            if (picker.SelectedItem is Tenant selected) Run(() => SwitchAsync(selected));
        };
        signIn.Click += (_, _) => Run(BindAsync);
        refresh.Click += (_, _) => Run(RefreshAsync);
        signOut.Click += (_, _) => Run(SignOutAsync);
        connect.Click += (_, _) => Run(ConnectAsync);
        disconnect.Click += (_, _) => Run(DisconnectAsync);
        bot.LinkClicked += (_, _) => Open(tenant is null ? null : "https://t.me/" + tenant.Bot);
        cabinet.LinkClicked += (_, _) => Open(tenant?.Cabinet);

        // Catches the engine exiting on its own while the UI still shows a connection. It checks
        // every 500 ms.
        health.Tick += (_, _) =>
        {
            if (!connected || engine.IsRunning) return;
            connected = false;
            message.Text = "VPN-движок завершил работу. Подключитесь снова.";
            UpdateControls();
        };
        health.Start();
        FormClosing += CloseAsync;
        Shown += (_, _) => Run(RestoreAsync);
        UpdateControls();
    }

    private Task RestoreAsync()
    {
        // Setting SelectedIndex raises SelectedIndexChanged. Its Run call is ignored because this
        // method already runs inside Run, so the switch is started here directly.
        picker.SelectedIndex = store.SelectedIndex();
        if (picker.SelectedItem is Tenant selected) return SwitchAsync(selected);
        picker.Focus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only one operation runs at a time. Clicks made while one is running, or after closing has
    /// started, are dropped rather than queued.
    /// </summary>
    private void Run(Func<Task> action)
    {
        if (operation is not null || closing) return;
        operation = RunAsync(action);
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Yield so that Run assigns operation before the action starts. If an action finished
        // synchronously, the finally below would clear operation before that assignment, and the
        // stale completed task would then block every later Run.
        await Task.Yield();
        message.Text = "";
        UpdateControls();
        try { await action(); }
        catch (UserError error) { message.Text = error.Message; }
        catch (OperationCanceledException) when (closing) { }
        catch (OperationCanceledException) { message.Text = "Время ожидания истекло. Обновите статус и попробуйте снова."; }
        catch (HttpRequestException) { message.Text = "Не удалось связаться с сервером проекта. Проверьте интернет."; }
        catch (JsonException) { message.Text = "Сервер проекта или локальный профиль вернул неожиданные данные."; }
        catch (CryptographicException) { message.Text = "Windows не смогла открыть сохранённый профиль."; }
        catch (Win32Exception) { message.Text = "Windows не смогла запустить компонент Taltedex."; }
        catch (IOException) { message.Text = "Не удалось прочитать или записать данные Taltedex на этом ПК."; }
        catch (UnauthorizedAccessException) { message.Text = "Windows запретила доступ к данным Taltedex."; }
        finally { operation = null; UpdateControls(); }
    }

    private async Task SwitchAsync(Tenant selected)
    {
        // Stop any tunnel of the previous project before its state is replaced.
        await DisconnectAsync();
        tenant = selected;
        profile = null;
        account = null;
        code.Clear();
        instructions.Text = "Получите код в боте @" + selected.Bot + " или в кабинете в разделе «Добавить устройство».";
        store.Select(selected);
        profile = store.Read(selected);
        UpdateControls();
        await RefreshAsync();
    }

    private async Task BindAsync()
    {
        var selected = tenant!;
        var local = profile!;
        message.Text = "Проверяем код…";
        var result = await api.BindAsync(selected, local.Hwid, AccountApi.NormalizeCode(code.Text), lifetime.Token);
        local = local with
        {
            Device = result.Device,
            Subscription = result.Subscription?.AbsoluteUri,
        };
        // Save the new device before refreshing, so the binding is not lost if the status check
        // fails.
        store.Save(selected, local);
        profile = local;
        code.Clear();
        message.Text = "Код принят. Подтверждаем статус устройства…";
        await RefreshAsync();
        // account reflects the refresh just done. The bind can succeed while the status does not
        // yet show the link.
        message.Text = account?.Linked == true ? "Устройство привязано." : "Код принят. Если привязка ещё не появилась, обновите статус.";
    }

    private async Task RefreshAsync()
    {
        var selected = tenant!;
        var local = profile ?? store.Read(selected);
        profile = local;
        var status = await api.StatusAsync(selected, local.Hwid, lifetime.Token);
        // Device and subscription are forgotten unless the server confirms a linked device.
        var updated = local with { Device = null, Subscription = null };
        if (status.Linked && status.Device is not null)
        {
            var verifiedSubscription = status.Subscription;
            // When the server omits the subscription but reports the same device, keep the locally
            // saved one, after the tenant validates it.
            if (!status.SubscriptionProvided && status.Device == local.Device)
                verifiedSubscription = selected.ValidateSubscription(local.Subscription);
            status = status with { Subscription = verifiedSubscription };
            updated = new Profile(local.Hwid, status.Device, verifiedSubscription?.AbsoluteUri);
        }
        // && binds tighter than ||. The tunnel stops when the device is unlinked, or while
        // connected if the device or subscription changed.
        if (!status.Linked || connected && (account?.Device != status.Device || account?.Subscription != status.Subscription))
            await DisconnectAsync();
        // Profile is compared by value, so the store is only written when something actually
        // changed.
        if (updated != local) store.Save(selected, updated);
        profile = updated;
        account = status;
    }

    private async Task SignOutAsync()
    {
        if (MessageBox.Show(this, "Выйти из выбранного проекта на этом ПК? Управление старым устройством доступно в кабинете.", Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        await DisconnectAsync();
        // A fresh profile replaces the saved one, so the old device and subscription are gone from
        // this PC.
        var empty = Profile.Create();
        store.Save(tenant!, empty);
        profile = empty;
        account = null;
        code.Clear();
        message.Text = "Вы вышли на этом ПК. Для нового входа получите код.";
    }

    private async Task ConnectAsync()
    {
        var selected = tenant!;
        // Check admin rights before any network call, so a user without permission gets this
        // message first.
        if (!VpnEngine.HasPermission()) throw new UserError("Для системного VPN запустите Taltedex от имени администратора.");
        // Refresh first, so the subscription used belongs to the device as the server sees it now.
        await RefreshAsync();
        if (account?.Linked != true || account.Device is null || account.Subscription is null)
            throw new UserError("Сервер проекта пока не выдал подписку для этого устройства.");
        var text = await api.SubscriptionAsync(selected, profile!.Hwid, account.Subscription, lifetime.Token);
        var route = TunnelProfile.Select(selected, text) ?? throw new UserError("В подписке нет согласованного профиля Windows для этого устройства.");
        await engine.StartAsync(route, lifetime.Token);
        connected = true;
    }

    private async Task DisconnectAsync()
    {
        await engine.StopAsync();
        connected = false;
    }

    /// <summary>
    /// FormClosing runs twice. The first pass cancels the close, cancels lifetime, waits for any
    /// running operation and stops the engine. It then sets closeReady and posts Close again, so
    /// the second pass lets the window close.
    /// </summary>
    private async void CloseAsync(object? sender, FormClosingEventArgs args)
    {
        if (!closeReady)
        {
            args.Cancel = true;
            if (closing) return;
            closing = true;
            lifetime.Cancel();
            UpdateControls();
            try { if (operation is not null) await operation; await DisconnectAsync(); }
            finally
            {
                health.Dispose();
                api.Dispose();
                lifetime.Dispose();
                closeReady = true;
                BeginInvoke(Close);
            }
        }
    }

    private void Open(string? url)
    {
        if (url is null) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception) { message.Text = "Windows не смогла открыть браузер."; }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

    private static Label Label(string text, int size, Color color, int width = 0, FontStyle style = FontStyle.Regular) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(width, 0),
        ForeColor = color,
        Font = new Font("Segoe UI", size, style),
        Margin = new Padding(2, 5, 4, 5),
    };

    private static Button Button(string text, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = primary ? Accent : Color.White,
            ForeColor = primary ? Color.White : Ink,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(12, 4, 12, 4),
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(151, 176, 167);
        return button;
    }

    private static FlowLayoutPanel Row(params Control[] children) => Flow(FlowDirection.LeftToRight, children);
    private static FlowLayoutPanel Column(params Control[] children) => Flow(FlowDirection.TopDown, children);
    private static FlowLayoutPanel Flow(FlowDirection direction, Control[] children)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = direction, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        panel.Controls.AddRange(children);
        return panel;
    }
}
