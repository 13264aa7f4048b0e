using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace StageLink.Client
{
    // Windows pot posar els adaptadors Wi-Fi en mode d'estalvi d'energia i degradar l'enllaç.
    // Un sol cop, amb elevació, es desactiva l'estalvi d'energia dels adaptadors Wi-Fi;
    // un fitxer marca que ja s'ha intentat.
    internal static class WifiPowerOptimizer
    {
        /// <summary>
        /// Runs at most once per data directory: the flag file is written in finally whether the
        /// script succeeded, failed or the elevation prompt was declined.
        /// </summary>
        public static void EnsureAppliedOnce()
        {
            string configuredFlag = Path.Combine(AppDataPaths.DataDirectory, "stagelink-wifi-power-configured.flag");
            if (System.IO.File.Exists(configuredFlag)) return;
            try
            {
                // Adapters are found by media type or name, and power settings by English or
                // French display names and values, so adapters with other wording are left as they
                // are.
                const string script =
                    "$adapters = Get-NetAdapter -Physical | Where-Object { $_.MediaType -eq 'Native 802.11' -or $_.Name -match 'Wi-Fi|Wireless|WLAN' }\n" +
                    "foreach ($a in $adapters) {\n" +
                    "    try { Set-NetAdapterPowerManagement -Name $a.Name -AllowComputerToTurnOffDevice Disabled -ErrorAction SilentlyContinue } catch {}\n" +
                    "    try {\n" +
                    "        $props = Get-NetAdapterAdvancedProperty -Name $a.Name -ErrorAction SilentlyContinue |\n" +
                    "            Where-Object { $_.DisplayName -match 'Power Saving|Power Save|conomie d|nergie' }\n" +
                    "        foreach ($p in $props) {\n" +
                    "            $off = $p.ValidDisplayValues | Where-Object { $_ -match 'Off|sactiv|Maximum Performance|Performances maximales' } | Select-Object -First 1\n" +
                    "            if ($off) { Set-NetAdapterAdvancedProperty -Name $a.Name -DisplayName $p.DisplayName -DisplayValue $off -ErrorAction SilentlyContinue }\n" +
                    "        }\n" +
                    "    } catch {}\n" +
                    "}";
                // EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces;
                // this avoids quoting the script on the command line.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Waits up to 15 seconds and then continues; the process is not killed if it is
                // still running.
                using (Process? p = Process.Start(info)) { p?.WaitForExit(15000); }
            }
            catch
            {
                // Si l'usuari cancel·la l'UAC o el sistema bloqueja l'script, l'aplicació segueix
                // funcionant igual; el fitxer marca que no cal tornar-ho a intentar.
            }
            finally
            {
                try { System.IO.File.WriteAllText(configuredFlag, DateTime.UtcNow.ToString("O")); } catch { }
            }
        }
    }
}
