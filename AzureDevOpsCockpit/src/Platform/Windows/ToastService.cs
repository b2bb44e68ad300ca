using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;

namespace AzureDevOpsCockpit.Platform.Windows;

/// <summary>
/// Windows toasts for an unpackaged app: the process writes the HKCU
/// AppUserModelId\{id} registry entry (DisplayName + IconUri) and fires the toast
/// through WinRT's ToastNotificationManager from a hidden PowerShell script.
/// </summary>
public static class ToastService
{
    /// <summary>
    /// Stays null until Initialize; then toasts carry no image and no IconUri.
    /// </summary>
    private static string _iconPath;

    public static void Initialize(string iconPath) => _iconPath = iconPath;

    public static void Show(string title, string message)
    {
        // On other OSes this is a silent no-op.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var script = BuildScript(title, message);
            // EncodedCommand takes base64 of UTF-16LE text, hence Encoding.Unicode; this also
            // avoids quoting the script on the command line.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " +
                            Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            // Fire and forget: never wait for the script.
            using (Process.Start(psi)) { }
        }
        catch
        {
            // Toasting is a courtesy — a failure must never break the caller.
        }
    }

    private static string BuildScript(string title, string message)
    {
        // The same id names the registry key and the notifier. Windows shows the toast under the
        // DisplayName stored there.
        const string Aumid = "Peltevex.AzureDevOpsCockpit";
        const string Brand = "Azure DevOps Cockpit";
        // Escape markup and cap the strings so the toast card stays readable.
        string t = SecurityElement.Escape(Truncate(title, 120));
        // Escape also turns ' into &apos;, so the text cannot end the '@ here-string early.
        string m = SecurityElement.Escape(Truncate(message, 300));
        // Show the app logo when the icon file exists; unpackaged desktop
        // notifications need an absolute file:// reference.
        string image = _iconPath is { } icon && File.Exists(icon)
            ? "<image placement='appLogoOverride' src='" +
              SecurityElement.Escape(new Uri(icon).AbsoluteUri) + "'/>"
            : "";
        string xml = "<toast><visual><binding template='ToastGeneric'>" +
                     $"{image}<text>{t}</text><text>{m}</text></binding></visual></toast>";
        // Single quotes in the icon path are doubled to stay inside the PowerShell literal string.
        return $@"
$aumid = '{Aumid}'
$key = 'HKCU:\Software\Classes\AppUserModelId\' + $aumid
if (-not (Test-Path $key)) {{ New-Item -Path $key -Force | Out-Null }}
Set-ItemProperty -Path $key -Name DisplayName -Value '{Brand}'
{(_iconPath is { } ip && File.Exists(ip) ? "Set-ItemProperty -Path $key -Name IconUri -Value '" + ip.Replace("'", "''") + "'" : "")}
$null = [Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime]
$null = [Windows.Data.Xml.Dom.XmlDocument, Windows.Data.Xml.Dom, ContentType = WindowsRuntime]
$xml = New-Object Windows.Data.Xml.Dom.XmlDocument
$xml.LoadXml(@'
{xml}
'@)
[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier($aumid).Show(
    [Windows.UI.Notifications.ToastNotification]::new($xml))
";
    }

    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s[..(max - 1)] + "…";
}
