/*
 * Works out which controls are enabled and what the status labels say, from the window's current
 * operation, closing flag, chosen project, fetched account and tunnel state, so it must run again
 * after any of these change. Details adds the remaining traffic and expiry as extra label lines.
 */
using System.Globalization;

namespace Taltedex;

sealed partial class MainWindow
{
    private void UpdateControls()
    {
        // Nothing can be clicked while an operation runs or the window is closing, and each rule
        // below starts from this.
        var idle = operation is null && !closing;
        var linked = account is { Linked: true, Device: not null };
        picker.Enabled = idle;
        code.Enabled = idle && tenant is not null;
        // The test in AccountApiTests shows NormalizeCode dropping a space and a hyphen, so a code
        // typed with them can still enable sign-in.
        signIn.Enabled = code.Enabled && AccountApi.NormalizeCode(code.Text).Length == 6;
        refresh.Enabled = idle && tenant is not null;
        signOut.Enabled = idle && linked;
        // Linked already proves that account is non-null, which is why the ! here holds.
        connect.Enabled = idle && linked && account!.Subscription is not null;
        disconnect.Enabled = idle && connected;
        signInPanel.Visible = tenant is not null && !linked;

        accountLabel.Text = tenant is null ? "Выберите проект"
            : account is null ? "Статус устройства не получен"
            : !linked ? "Этот ПК не привязан к проекту"
            : "Этот ПК привязан к проекту" + Details(account);
        vpnLabel.Text = connected ? "VPN включён" : "VPN выключен";
        vpnHint.Text = connected
            ? "Весь трафик этого ПК идёт через VPN проекта."
            : "Подключение включит системный VPN для всего ПК.";
    }

    private static string Details(Account linked)
    {
        var details = "";
        // Uses up to two decimals in the current culture, so 12.5 shows as 12.5 (12,5 under a
        // comma culture) and 50 shows as 50.
        if (linked.Remaining is double remaining)
            details += $"\nОсталось {remaining:0.##} ГБ";
        if (linked.Expires is not null)
            details += "\nДействует до " + (DateTimeOffset.TryParse(linked.Expires, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date) ? date.ToString("dd.MM.yyyy") : linked.Expires);
        return details;
    }
}
