using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

/// <summary>
/// Ensures the UDP firewall rule exists, prompting the user via UAC once if needed.
/// Stamps a sentinel file in ProgramData so the dialog never reappears after approval.
/// </summary>
internal static class FirewallHelper
{
    public static void EnsureUdpAppRulePromptedOnce(string ruleBaseName)
    {
        try
        {
            // --- Persistent sentinel: written once the rule has been applied. ---
            // Lives in ProgramData so it survives restarts and is shared by all users.
            string sentinelDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ElsatiaRemote");
            // This is a no-op when the folder already exists.
            Directory.CreateDirectory(sentinelDir);

            string sentinelFile = Path.Combine(sentinelDir, ruleBaseName + ".firewall.ok");

            if (File.Exists(sentinelFile))
                return; // already approved in a prior session – stay silent

            // --- Resolve current executable path ---
            string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
            // MainModule can be null; without a real file path the rule cannot be scoped to this
            // program.
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return;

            bool isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);

            // The command joins the two netsh calls with a single &, so the add still runs when
            // the delete finds no rule. Deleting first keeps reruns from stacking duplicate rules.
            string ruleName = ruleBaseName + " UDP In";

            // Build netsh commands: delete first (ignore errors), then add.
            string addArgs =
                $"/c \"netsh advfirewall firewall delete rule name=\"{ruleName}\" program=\"{exePath}\" & " +
                $"netsh advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow " +
                $"program=\"{exePath}\" enable=yes profile=any protocol=UDP\"";

            // --- Prompt first (only if not already admin) ---
            if (!isAdmin)
            {
                var result = MessageBox.Show(
                    "To receive video/control over UDP, Windows Firewall must allow inbound UDP for this app.\n\n" +
                    "Click OK to approve the one-time admin prompt.",
                    "Firewall Permission Needed",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Information);

                // Cancel returns before the sentinel is written, so the user is asked again next
                // start.
                if (result != DialogResult.OK)
                    return;
            }

            // Run hidden; elevate via runas only when not already admin.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = addArgs,
                UseShellExecute = true,
                Verb = isAdmin ? string.Empty : "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // If the user declines the UAC prompt, Process.Start throws, the catch below swallows
            // it, and no sentinel is written, so the question returns next run.
            using var p = Process.Start(psi);
            // Waits at most 8000 ms (8 seconds); unless netsh has finished by then with exit code 0,
            // no sentinel is written, so the next start tries again.
            if (p != null && (!p.WaitForExit(8000) || p.ExitCode != 0))
                return;

            // --- Stamp success so we never ask again ---
            File.WriteAllText(sentinelFile, DateTime.UtcNow.ToString("O"));
        }
        catch
        {
            // Best-effort; app still runs regardless.
        }
    }
}
