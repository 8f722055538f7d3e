/*
 * Tries up to two ways to show a URL and reports which one worked. When an app window is asked
 * for, a Chromium-family executable found by FindChromium is started directly with its own
 * arguments; when fallback is allowed, the URL is then handed to the OS shell. The note string is
 * carried across both attempts, so each failure reason ends up in the message of the final
 * UiLaunchResult. Only the app-window path yields a process id; the shell path and the failed
 * result carry null.
 */
using System.Diagnostics;

namespace AutocadMcpAi.Ui;

/// <summary>
/// Opens the UI page: a Chromium-family browser in app mode (its own profile folder, so the
/// process started is the window's process), else the default browser.
/// </summary>
public static class UiLauncher
{
    public static UiLaunchResult Launch(string url, bool appWindow, bool fallbackToBrowser)
    {
        string note = "";
        if (appWindow)
        {
            string? browser = FindChromium();
            if (browser is null)
                note = "Pelayar Chrome/Edge/Chromium tidak dijumpai.";
            else
            {
                try
                {
                    // The profile sits under AiConnectionStore.StorageDirectory and is created on
                    // each launch; CreateDirectory does nothing if the folder already exists, and
                    // any exception here lands in the same catch as a failed start.
                    string profile = Path.Combine(AiConnectionStore.StorageDirectory, "ui-browser");
                    Directory.CreateDirectory(profile);
                    var psi = new ProcessStartInfo(browser) { UseShellExecute = false };
                    psi.ArgumentList.Add("--app=" + url);
                    psi.ArgumentList.Add("--user-data-dir=" + profile);
                    psi.ArgumentList.Add("--no-first-run");
                    psi.ArgumentList.Add("--no-default-browser-check");
                    var p = Process.Start(psi);
                    // A null process leaves note empty and falls through to the fallback below, so
                    // the caller sees a browser tab or a failure without any reason given for the
                    // app window.
                    if (p is not null)
                        return new UiLaunchResult(UiLaunchMode.AppWindow, browser, p.Id, "Tetingkap aplikasi dibuka.");
                }
                catch (Exception ex) { note = "Gagal membuka " + browser + ": " + ex.Message; }
            }
        }

        if (fallbackToBrowser)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
                return new UiLaunchResult(UiLaunchMode.BrowserTab, "default", null, (note + " Dibuka dalam pelayar lalai.").Trim());
            }
            catch (Exception ex) { note = (note + " Pelayar lalai gagal: " + ex.Message).Trim(); }
        }

        return new UiLaunchResult(UiLaunchMode.Failed, null, null,
            (note + " Buka sendiri: " + url).Trim());
    }

    /// <summary>Chrome, Edge or Chromium on PATH or at the usual install paths of this OS.</summary>
    private static string? FindChromium()
    {
        var candidates = new List<string>();
        string[] names;
        if (OperatingSystem.IsWindows())
        {
            names = ["chrome.exe", "msedge.exe"];
            foreach (var baseDir in new[] { "ProgramFiles", "ProgramFiles(x86)", "LOCALAPPDATA" }
                         .Select(Environment.GetEnvironmentVariable).Where(d => !string.IsNullOrEmpty(d)))
            {
                candidates.Add(Path.Combine(baseDir!, @"Google\Chrome\Application\chrome.exe"));
                candidates.Add(Path.Combine(baseDir!, @"Microsoft\Edge\Application\msedge.exe"));
                candidates.Add(Path.Combine(baseDir!, @"Chromium\Application\chrome.exe"));
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            names = [];
            foreach (var app in new[] { "Google Chrome", "Microsoft Edge", "Chromium" })
                candidates.Add($"/Applications/{app}.app/Contents/MacOS/{app}");
        }
        else
            names = ["google-chrome", "google-chrome-stable", "chromium", "chromium-browser", "microsoft-edge", "microsoft-edge-stable"];

        var path = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // The search order is each name across every PATH folder, then the fixed candidates. With
        // PATH C:\a;C:\b on Windows it tests C:\a\chrome.exe, C:\b\chrome.exe, C:\a\msedge.exe and
        // C:\b\msedge.exe, then the install paths, and FirstOrDefault stops at the first file that
        // exists.
        var onPath = names.SelectMany(n => path.Select(d => Path.Combine(d, n)));
        return onPath.Concat(candidates).FirstOrDefault(File.Exists);
    }
}
