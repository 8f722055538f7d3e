using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using AutocadMcpAi;
using Microsoft.Win32;

namespace AutocadMcpAi
{
    /// <summary>
    /// Entry point. Picks one mode from the command-line flags, checks the licence for the UI and
    /// for the --mcp and --mcp-http-local modes, and otherwise runs the diagnostic commands.
    /// </summary>
    internal static class Program
    {
        private const uint TH32CS_SNAPPROCESS = 0x00000002;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeSnapshotHandle CreateToolhelp32Snapshot(uint flags, uint processId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32First(
            SafeSnapshotHandle snapshot,
            ref PROCESSENTRY32 entry);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32Next(
            SafeSnapshotHandle snapshot,
            ref PROCESSENTRY32 entry);

        /// <summary>
        /// Owns the snapshot handle and closes it through CloseHandle when disposed, including on
        /// early returns.
        /// </summary>
        private sealed class SafeSnapshotHandle :
            Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
        {
            [System.Runtime.InteropServices.DllImport(
                "kernel32.dll",
                SetLastError = true)]
            private static extern bool CloseHandle(IntPtr handle);

            private SafeSnapshotHandle()
                : base(ownsHandle: true)
            {
            }

            protected override bool ReleaseHandle() => CloseHandle(handle);
        }

        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Sequential,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;

            /// <summary>
            /// The field is 260 characters to match the native struct layout. A different size
            /// would shift the fields after it.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr,
                SizeConst = 260)]
            public string szExeFile;
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Order matters. "--ui" always wins. With no CLI flag and no "--legacy", the UI runs.
            // Only "--legacy" with no mode flag reaches the WinForms MainForm at the end.
            bool legacy = args.Any(a => string.Equals(a, "--legacy", StringComparison.OrdinalIgnoreCase));
            if (args.Any(a => string.Equals(a, "--ui", StringComparison.OrdinalIgnoreCase))
                || (!legacy && !HasCliMode(args)))
            {
                RunModernUi(args).GetAwaiter().GetResult();
                return;
            }
            // Each mode uses exact, case-insensitive equality, so "--mcp" never fires for
            // "--mcp-http-local" or the other HTTP modes.
            if (args.Any(a => string.Equals(a, "--mcp", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var gate = new AutocadMcpAi.Licensing.LicenceGate();
                    gate.Initialize();
                    // Laluan ujian automatik untuk cuba status menyekat MCP (tidak
                    // digunakan daripada kunci lesen - hanya persekitaran ujian).
                    bool forceDeny = string.Equals(
                        Environment.GetEnvironmentVariable("AUTOCAD_MCP_FORCE_DENY"),
                        "1", StringComparison.Ordinal);
                    // A blocked or failed licence check always exits with code 3, so the calling
                    // AI client can tell a licence refusal apart from other failures.
                    if (forceDeny || !gate.CanRunMcp)
                    {
                        Console.Error.WriteLine(
                            $"AutoCAD MCP AI: lesen tidak sah ({gate.State}) - pelayan MCP enggan dimulakan.");
                        Console.Error.WriteLine("Buka aplikasi dan aktifkan lesen, kemudian cuba lagi.");
                        string log = Path.Combine(AppContext.BaseDirectory, "MCP_LICENCE_BLOCKED.log");
                        // A failed log write is swallowed so it can't replace the licence exit
                        // code with an exception.
                        try { File.AppendAllText(log,
                            $"[{DateTime.Now:O}] stdio MCP disekat{(forceDeny ? " (cangkuk ujian)" : "")}: {gate.State} - {gate.Message}\r\n"); } catch { }
                        Environment.ExitCode = 3; // kod pulang khusus "lesen tidak sah"
                        return;
                    }
                }
                catch (Exception ex)
                {
                    string log = Path.Combine(AppContext.BaseDirectory, "MCP_LICENCE_BLOCKED.log");
                    try { File.AppendAllText(log,
                        $"[{DateTime.Now:O}] stdio ralat lesen: {ex.Message}\r\n"); } catch { }
                    Environment.ExitCode = 3;
                    return;
                }
                // Protokol stdio MCP: stdin/stdout untuk JSON-RPC.
                MpcServer.RunStdioAsync().GetAwaiter().GetResult();
                return;
            }

            if (args.Any(a => string.Equals(a, "--gemini-api", StringComparison.OrdinalIgnoreCase)))
            {
                GeminiApiBootstrap.RunAsync().GetAwaiter().GetResult();
                return;
            }

            if (args.Any(a => string.Equals(a, "--mcp-http-local", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var gate = new AutocadMcpAi.Licensing.LicenceGate();
                    gate.Initialize();
                    if (!gate.CanRunMcp)
                    {
                        // Tulis sebab sekatan dan keluar TANPA mendengar.
                        File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "MCP_LICENCE_BLOCKED.log"),
                            $"[{DateTime.Now:O}] MCP disekat: {gate.State} - {gate.Message}\r\n");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "MCP_LICENCE_BLOCKED.log"),
                            $"[{DateTime.Now:O}] ralat lesen: {ex.Message}\r\n");
                    }
                    catch { }
                    return;
                }
                // Set before the server starts so the server sees the job-only restriction from
                // its first request.
                Environment.SetEnvironmentVariable("AUTOCAD_MCP_WEB_JOB_ONLY", "1");

                // Tamatkan anak ini sendiri jika induknya keluar atau dibunuh paksa.
                StartParentWatchdog();

                try
                {
                    // The URL is fixed and the caller's arguments are not passed through, so this
                    // mode always binds loopback port 8765.
                    MpcServer.RunHttpAsync(new[] { "--url=http://127.0.0.1:8765" }).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    File.AppendAllText(
                        Path.Combine(AppContext.BaseDirectory, "MCP_LOCAL_HTTP_ERROR.log"),
                        $"[{DateTime.Now:O}] {ex}{Environment.NewLine}");
                }
                return;
            }

            if (args.Any(a => string.Equals(a, "--mcp-http-full", StringComparison.OrdinalIgnoreCase)))
            {
                Console.Error.WriteLine(
                    "AMARAN: permukaan MCP PENUH didedahkan pada loopback - termasuk autocad_eval.");
                // Set explicitly to "0" so a value inherited from the parent environment can't
                // restrict this mode.
                Environment.SetEnvironmentVariable("AUTOCAD_MCP_WEB_JOB_ONLY", "0");
                try
                {
                    MpcServer.RunHttpAsync(args).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    File.AppendAllText(
                        Path.Combine(AppContext.BaseDirectory, "MCP_LOCAL_HTTP_ERROR.log"),
                        $"[{DateTime.Now:O}] {ex}{Environment.NewLine}");
                }
                return;
            }

            if (args.Any(a => string.Equals(a, "--mcp-http", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    MpcServer.RunHttpAsync(args).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    File.AppendAllText(
                        Path.Combine(AppContext.BaseDirectory, "MCP_HTTP_ERROR.log"),
                        $"[{DateTime.Now:O}] {ex}{Environment.NewLine}");
                    return;
                }

                return;
            }

            if (args.Any(a => string.Equals(a, "--version", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(a, "-v", StringComparison.OrdinalIgnoreCase)))
            {
#if WINDOWS
                Console.WriteLine("AutoCAD MCP AI " + Application.ProductVersion);
#else
                Console.WriteLine("AutoCAD MCP AI " + System.Reflection.CustomAttributeExtensions
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(typeof(Program).Assembly)?.InformationalVersion);
#endif
                Console.WriteLine("Tagline    : For ALL AI - MCP - AutoCAD");
                Console.WriteLine("Permukaan  : Web AI (HTTP /mcp, web-safe) + Desktop AI (stdio --mcp, penuh)");
                Console.WriteLine("Aplikasi   : " + AppContext.BaseDirectory);
                Console.WriteLine("Panduan    : " + Path.Combine(AppContext.BaseDirectory, "PANDUAN_PENGGUNA.html"));
                Console.WriteLine("Native host: com.autocad.mcp.bridge");
                try
                {
                    Console.WriteLine("Extension  : " + AiSiteConfig.ManifestPath
                                      + " (v" + AiSiteConfig.CurrentVersion() + ")");
                }
                catch { }
                Console.WriteLine("Had PC     : 1 PC pada satu masa - pindah peranti 1x setiap 30 hari");
                try
                {
                    var gate = new AutocadMcpAi.Licensing.LicenceGate();
                    gate.Initialize();
                    Console.WriteLine("Lesen      : " + gate.SummaryLine);
                }
                catch { Console.WriteLine("Lesen      : tidak dapat dibaca"); }
                return;
            }

            string? verifyManifest = ValueOf(args, "--verify-manifest");
            if (verifyManifest is not null)
            {
                try
                {
                    string json = File.ReadAllText(verifyManifest);
                    // Property names are matched case-insensitively, so manifests with differently
                    // cased keys still load. A null result, as from a JSON "null", exits with code
                    // 2.
                    var m = System.Text.Json.JsonSerializer.Deserialize<AutocadMcpAi.Licensing.UpdateManifest>(
                        json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (m is null)
                    {
                        Console.Error.WriteLine("Manifest tidak dapat dihuraikan.");
                        Environment.ExitCode = 2;
                        return;
                    }
                    Console.WriteLine("Manifest   : " + verifyManifest);
                    Console.WriteLine("Versi      : " + (m.Latest ?? "—"));
                    Console.WriteLine("Wajib      : " + m.Mandatory);
                    Console.WriteLine("sha256     : " + (m.Sha256 ?? "—"));
                    Console.WriteLine("Bait kanonik:");
                    Console.WriteLine("  " + Encoding.UTF8.GetString(
                        AutocadMcpAi.Licensing.UpdateService.CanonicalBytes(m)));
                    Console.WriteLine("Tandatangan: " + AutocadMcpAi.Licensing.UpdateService.VerifySignature(m));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Ralat: " + ex.Message);
                    Environment.ExitCode = 2;
                }
                return;
            }

            if (args.Any(a => string.Equals(a, "--diagnosa-lesen", StringComparison.OrdinalIgnoreCase)
                           || a.StartsWith("--diagnosa-lesen=", StringComparison.OrdinalIgnoreCase)))
            {
                // The value is trimmed and lower-cased before use. A missing value becomes "". The
                // method's return value becomes the exit code.
                Environment.ExitCode = LicenceDiagnostics.Run(
                    (ValueOf(args, "--diagnosa-lesen") ?? "").Trim().ToLowerInvariant());
                return;
            }

            // --hwid: cap jari perkakasan.
            if (args.Any(a => string.Equals(a, "--hwid", StringComparison.OrdinalIgnoreCase)))
            {
                string v = AutocadMcpAi.Licensing.HardwareFingerprint.Value;
#if WINDOWS
                Console.WriteLine("AutoCAD MCP AI " + Application.ProductVersion);
#else
                Console.WriteLine("AutoCAD MCP AI " + System.Reflection.CustomAttributeExtensions
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(typeof(Program).Assembly)?.InformationalVersion);
#endif
                Console.WriteLine("Cap jari perkakasan : " + (v ?? "(tidak tersedia - sumber tidak mencukupi)"));
                Console.WriteLine("PC                  : " + Environment.MachineName);

                Console.WriteLine("InstallId           : " + AutocadMcpAi.Licensing.DeviceIdentity.InstallId);
                Console.WriteLine("");
                Console.WriteLine("Nilai ini dihantar sebagai `hwid` bersama setiap permintaan lesen.");
                Console.WriteLine("Ia HASH - UUID BIOS dan nombor siri tidak pernah meninggalkan PC ini.");
                Console.WriteLine("Jalankan dua kali: nilainya mesti SAMA setiap kali.");
                return;
            }

            if (args.Any(a => string.Equals(a, "--list-ai-sites", StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine(AiSiteConfig.Describe());
                return;
            }

            string? aiSites = ValueOf(args, "--set-ai-sites");
            if (aiSites is not null)
            {
                // Site ids are split on commas or semicolons, and empty entries are dropped. Item1
                // reports success, Item2 holds the ids and Item3 holds the error text.
                var resolved = AiSiteConfig.ResolveIds(aiSites.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
                if (!resolved.Item1)
                {
                    Console.Error.WriteLine(resolved.Item3);
                    Environment.ExitCode = 2;
                    return;
                }
                var applied = AiSiteConfig.Apply(resolved.Item2);
                if (applied.Item1)
                {
                    Console.WriteLine(applied.Item2);
                    Console.WriteLine("Seterusnya: Reload di chrome://extensions, kemudian Ctrl+R pada tab AI.");
                }
                else
                {
                    Console.Error.WriteLine(applied.Item2);
                    // Exit code 2 means the ids were rejected, and 3 means applying them failed,
                    // so scripts can tell the two apart.
                    Environment.ExitCode = 3;
                }
                return;
            }

#if WINDOWS
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
#else
            Console.Error.WriteLine("Tetingkap WinForms: jalankan  mono Autocad_MCP_Ai.exe  (binaan legacy).");
#endif
        }

        /// <summary>
        /// Decides whether Main runs the web UI by default. Each argument must equal a flag exactly
        /// or start with "flag=", so "--mcp" doesn't match "--mcp-http" here.
        /// </summary>
        private static bool HasCliMode(string[] args)
        {
            var flags = new[]
            {
                "--mcp", "--gemini-api", "--mcp-http-local", "--mcp-http", "--mcp-http-full",
                "--version", "-v", "--list-ai-sites", "--set-ai-sites", "--verify-manifest",
                "--hwid", "--diagnosa-lesen",
            };
            foreach (var arg in args)
                foreach (var flag in flags)
                    if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase)
                        || arg.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase))
                        return true;
            return false;
        }

        /// <summary>
        /// Tries a direct claim first, and shows the licence form only when that fails or leaves
        /// MCP disallowed. Any exception ends in a warning box and false, so the UI does not start.
        /// </summary>
        private static bool ShowPurchaseDialog(AutocadMcpAi.Licensing.LicenceGate gate)
        {
            try
            {
                // Cuba tuntut lesen terus, tanpa borang.
                try
                {
                    // Run on the thread pool so the async claim doesn't capture this STA thread's
                    // context while the thread blocks on the result.
                    bool claimed = Task.Run(() => gate.ClaimAsync()).GetAwaiter().GetResult();
                    if (claimed && gate.CanRunMcp)
                        return true;
                }
                catch
                {
                    // Tuntutan gagal - terus buka borang.
                }

#if WINDOWS
                using var f = new LicenceForm(gate);
                f.ShowDialog();
                // Re-read after the form closes, because the form may have changed the licence
                // state.
                gate.Initialize();
                return gate.CanRunMcp;
#else
                throw new InvalidOperationException(gate.Message);
#endif
            }
            catch
            {
#if WINDOWS
                MessageBox.Show(
                    "Lesen tidak sah atau tamat tempoh, jadi aplikasi tidak boleh dimulakan.\r\n\r\n"
                    + gate.Message
                    + "\r\n\r\nBeli lesen di:\r\n"
                    + AutocadMcpAi.Licensing.LicenceClient.BuyUrl("tahunan"),
                    "AutoCAD MCP AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
#else
                Console.Error.WriteLine("Lesen tidak sah atau tamat tempoh: " + gate.Message
                    + " | Beli lesen di: " + AutocadMcpAi.Licensing.LicenceClient.BuyUrl("tahunan"));
#endif
                return false;
            }
        }

        private static async Task RunModernUi(string[] args)
        {
            try
            {
                var gate = new AutocadMcpAi.Licensing.LicenceGate();
                gate.Initialize();
                if (!gate.CanRunMcp)
                {
                    string log = Path.Combine(AppContext.BaseDirectory, "MCP_LICENCE_BLOCKED.log");
                    try { File.AppendAllText(log,
                        $"[{DateTime.Now:O}] UI disekat: {gate.State} - {gate.Message}\r\n"); } catch { }
                    if (!ShowPurchaseDialog(gate))
                        return;
                }
            }
            catch (Exception ex)
            {
#if WINDOWS
                MessageBox.Show("Ralat semasa menyemak lesen: " + ex.Message,
                    "AutoCAD MCP AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
#else
                Console.Error.WriteLine("Ralat semasa menyemak lesen: " + ex.Message);
#endif
                return;
            }

            string root = ResolveUiRoot();
            string? envToken = Environment.GetEnvironmentVariable("AUTOCAD_MCP_UI_TOKEN");
            // An environment token is used only if it is at least 8 characters. Otherwise 24
            // random bytes become a 48-character lowercase hex token.
            string token = (envToken is { Length: >= 8 }) ? envToken : Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            var logs = new AutocadMcpAi.Ui.UiLogSink();
            logs.Add("INFO", "ui", "UI host starting");
            using var bridge = new BridgeService(new AutocadMcpAi.AutoCAD.AutoCadComAdapter());

            bool noWindow = args.Any(a => string.Equals(a, "--no-window", StringComparison.OrdinalIgnoreCase));

            int port = 8766;
            string? portArg = ValueOf(args, "--ui-port");
            // A value that isn't a number is ignored and port 8766 stays in use. The number's
            // range is not checked here.
            if (portArg is not null && int.TryParse(portArg, out int requestedPort))
                port = requestedPort;

            var host = new AutocadMcpAi.Ui.UiHostServer(bridge, logs, root, token, port);

            // Instance lama mungkin masih belum menutup portnya - tunggu ia pergi
            // dahulu, kemudian mula.
            if (!PortIsFree(port))
            {
                Console.Error.WriteLine($"Port {port} diduduki - menunggu instance lama keluar...");
                bool freed = WaitForPortToFree(port, TimeSpan.FromSeconds(45));
                Console.Error.WriteLine(freed
                    ? "Port dibebaskan - meneruskan."
                    : "Port masih diduduki selepas menunggu.");
            }
            // Checked again because WaitForPortToFree may have timed out, or the port may have
            // been taken in between. A second host is never started on an occupied port.
            if (!PortIsFree(port))
            {
                // Masih diduduki selepas WaitForPortToFree - jangan mulakan hos baharu.
                string msg = $"Port {port} masih digunakan oleh instance AutoCAD MCP AI yang lama.\r\n\r\n"
                           + "Aplikasi ini sudah menunggu 45 saat untuknya keluar. "
                           + "Biasanya ia keluar dengan sendiri sebaik sahaja tetingkapnya ditutup.\r\n\r\n"
                           + "Sila cuba satu daripada ini:\r\n"
                           + "  1. Tunggu 30 saat, kemudian jalankan aplikasi ini semula\r\n"
                           + "  2. Atau: Task Manager -> Details -> hentikan Autocad_MCP_Ai\r\n"
                           + "  3. Atau: mulakan semula Windows";
                string log = Path.Combine(AppContext.BaseDirectory, "UI_HOST_ERROR.log");
                try { File.AppendAllText(log, $"[{DateTime.Now:O}] Port {port} in use after wait{Environment.NewLine}"); } catch { }
                Console.Error.WriteLine($"UI host error: port {port} still in use");
#if WINDOWS
                if (!noWindow)
                {
                    try
                    {
                        MessageBox.Show(msg, "AutoCAD MCP AI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch { }
                }
#endif
                return;
            }

            try
            {
                Console.Error.WriteLine("UI host : " + host.BaseUrl);
                Console.Error.WriteLine("UI root : " + root);
                Console.Error.WriteLine($"Tools   : {Ui.McpToolRegistry.All.Count}");
                if (!File.Exists(Path.Combine(root, "index.html")))
                    Console.Error.WriteLine("AMARAN: index.html tidak dijumpai - jalankan:  cd ui  &&  npm run build");

                // Started without awaiting, so readiness can be polled while the host comes up.
                // The await at the end keeps this method, and the process, alive until the host
                // stops.
                var hostTask = host.RunAsync();

                // Tetingkap hanya selepas hos betul-betul mendengar
                bool ready = await WaitUntilListeningAsync(port, TimeSpan.FromSeconds(15));
                if (!ready)
                    Console.Error.WriteLine($"AMARAN: hos tidak bersedia dalam 15s pada port {port}");
                else
                    Console.Error.WriteLine("Ready   : listening on " + host.BaseUrl);

                // Tunggu sampai halaman betul-betul memberi respons dahulu.
                if (ready && !noWindow)
                {
                    // A listening port alone isn't enough. The page must return markup containing
                    // id="root" before the window opens. If it doesn't, the window opens anyway
                    // after 10 seconds.
                    bool pageReady = await WaitUntilPageAsync(host.LaunchUrl, TimeSpan.FromSeconds(10));
                    if (!pageReady)
                        Console.Error.WriteLine("AMARAN: halaman UI tidak memberi respons dalam 10s - membuka tetingkap juga");
                }

                if (!noWindow && ready)
                {
                    var result = Ui.UiLauncher.Launch(host.LaunchUrl, true, true);
                    Console.Error.WriteLine($"Window  : {result.Mode} ({result.Browser})");
                    if (result.Note is not null)
                        Console.Error.WriteLine("          " + result.Note);

                    // Tutup hos apabila tetingkap ditutup.
                    if (result.ProcessId is int windowPid)
                        WatchWindowProcess(windowPid, logs, host);
                    else
                        Console.Error.WriteLine("          (tiada PID tetingkap - hos akan kekal sehingga dihentikan)");
                }

                await hostTask;
            }
            catch (Exception ex)
            {
                string log = Path.Combine(AppContext.BaseDirectory, "UI_HOST_ERROR.log");
                try { File.AppendAllText(log, $"[{DateTime.Now:O}] {ex}{Environment.NewLine}"); } catch { }
                Console.Error.WriteLine("UI host error: " + ex.Message);
            }
            finally
            {
                bridge.Dispose();
            }
        }

        /// <summary>Tunggu instance terdahulu benar-benar melepaskan port.</summary>
        private static bool WaitForPortToFree(int port, TimeSpan timeout)
        {
            // One last check after the deadline, so a port released during the final sleep still
            // counts as free.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                if (PortIsFree(port)) return true;
                Thread.Sleep(500);
            }
            return PortIsFree(port);
        }

        /// <summary>
        /// Probes by binding a listener on loopback and releasing it at once. Any SocketException
        /// counts as "occupied", whatever its cause.
        /// </summary>
        private static bool PortIsFree(int port)
        {
            try
            {
                var l = new TcpListener(System.Net.IPAddress.Loopback, port);
                l.Start();
                l.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Anak --mcp-http-local menamatkan dirinya apabila induk mati supaya tidak
        /// membawa port dan proses ke sesi seterusnya.
        /// </summary>
        private static void StartParentWatchdog()
        {
            int parentId;
            DateTime parentStart;
            try
            {
                parentId = System.Environment.ProcessId == 0 ? 0 : GetParentProcessId();
            }
            catch
            {
                return;
            }
            // When no parent is found, GetParentProcessId returns 0 and the watchdog is skipped,
            // so the server runs until it is stopped some other way.
            if (parentId <= 0)
                return;

            // The start time is captured once, before polling begins, so later checks compare
            // against the original parent. If it can't be read, no watchdog runs.
            try
            {
                using var parent = Process.GetProcessById(parentId);
                parentStart = parent.StartTime;
            }
            catch
            {
                return;
            }

            // Polls every 2 seconds and never stops on its own. Any failure to open the parent,
            // such as it no longer existing or access being denied, is treated the same as the
            // parent exiting, and the whole process ends.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(2000);
                    try
                    {
                        using var parent = Process.GetProcessById(parentId);
                        // Checking StartTime as well as HasExited catches the case where the
                        // parent died and its PID was reused by another process. Without it, the
                        // child would keep running beside an unrelated process.
                        if (parent.HasExited || parent.StartTime != parentStart)
                        {
                            ShutdownBecauseParentDied();
                            break;
                        }
                    }
                    catch
                    {
                        ShutdownBecauseParentDied();
                        break;
                    }
                }
            });
        }

        private static int GetParentProcessId()
        {
            try
            {
                // dwSize must hold the struct size before Process32First, or the native call
                // fails.
                var info = new PROCESSENTRY32
                {
                    dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<PROCESSENTRY32>()
                };
                using SafeSnapshotHandle snapshot = CreateToolhelp32Snapshot(
                    TH32CS_SNAPPROCESS,
                    0);
                if (snapshot.IsInvalid)
                    return 0;
                if (!Process32First(snapshot, ref info))
                    return 0;

                // Walks the snapshot until it finds this process's own entry. Returns 0 if the
                // entry is missing or any call fails.
                uint currentProcessId = (uint)System.Environment.ProcessId;
                do
                {
                    if (info.th32ProcessID == currentProcessId)
                        return (int)info.th32ParentProcessID;
                }
                while (Process32Next(snapshot, ref info));
            }
            catch { }
            return 0;
        }

        private static void ShutdownBecauseParentDied()
        {
            try
            {
                Console.Error.WriteLine("Induk telah keluar - menamatkan pelayan MCP.");
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "MCP_LOCAL_HTTP_ERROR.log"),
                    $"[{DateTime.Now:O}] Induk keluar; pelayan MCP ditamatkan sendiri.{Environment.NewLine}");
            }
            catch { }
            // Ends the whole process, HTTP server included, with a normal exit code.
            Environment.Exit(0);
        }

        /// <summary>
        /// Pantau proses TETINGKAP dan tutup hos apabila ia keluar.
        /// </summary>
        private static void WatchWindowProcess(int windowPid,
            Ui.UiLogSink logs, Ui.UiHostServer host)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    Process? window;
                    try { window = Process.GetProcessById(windowPid); }
                    catch { return; }

                    // Gives the launched process 30 seconds first. If it has already exited by
                    // then, it is taken as a handoff to an existing browser, and the host is left
                    // running because the real window can't be tracked.
                    await Task.Delay(TimeSpan.FromSeconds(30));

                    if (window.HasExited)
                    {
                        // Proses pelancar sudah keluar (penyerahan kepada pelayar sedia ada) -
                        // tetingkap sebenar tidak dapat dikesan, jadi biarkan hos hidup.
                        logs.Add("INFO", "ui", "Proses pelancar keluar (penyerahan) - hos kekal berjalan");
                        Console.Error.WriteLine("Launcher process exited (handoff) - host stays alive.");
                        return;
                    }

                    while (!window.HasExited)
                        await Task.Delay(TimeSpan.FromSeconds(2));

                    logs.Add("INFO", "ui", "Tetingkap ditutup - menutup hos UI");
                    Console.Error.WriteLine("Window closed - shutting down UI host.");
                    // The managed MCP server is stopped before the host itself, so it is not left
                    // running after the host's StopAsync returns.
                    host.StopManagedMcpServer();
                    await host.StopAsync();
                }
                catch (Exception ex)
                {
                    logs.Add("WARNING", "ui", "Pemantau tetingkap berhenti: " + ex.Message);
                }
            });
        }

        private static async Task<bool> WaitUntilListeningAsync(int port, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                // The test is inverted here: a busy port is read as "our host is listening". This
                // only means something because the port was confirmed free just before the host
                // started.
                if (!PortIsFree(port)) return true;
                await Task.Delay(150);
            }
            return false;
        }

        /// <summary>Undi URL sehingga halaman memberi respons dengan markup aplikasi.</summary>
        private static async Task<bool> WaitUntilPageAsync(string url, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            // Each request has a 3 second limit, so one hung request can't use up the whole
            // polling window.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    string body = await http.GetStringAsync(url);
                    if (body.Contains("id=\"root\"", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
                await Task.Delay(200);
            }
            return false;
        }

        private static string ResolveUiRoot()
        {
            // Looks for the built UI next to the executable first, then three levels up in
            // ui/dist. If neither exists, it falls back to the first path, and later the missing
            // index.html is only warned about.
            string dist = Path.Combine(AppContext.BaseDirectory, "ui");
            if (File.Exists(Path.Combine(dist, "index.html")))
                return dist;
            string repoDist = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "ui", "dist"));
            if (File.Exists(Path.Combine(repoDist, "index.html")))
                return repoDist;
            return dist;
        }

        /// <summary>
        /// Accepts both "--flag value" and "--flag=value", with the flag matched
        /// case-insensitively. Example: ["--ui-port","9000"] and ["--ui-port=9000"] both give
        /// "9000". A flag given last with no value gives "". An absent flag gives null, and callers
        /// rely on that difference.
        /// </summary>
        private static string? ValueOf(string[] args, string flag)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length)
                        return string.Empty;
                    return args[i + 1];
                }
                if (args[i].StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase))
                    return args[i].Substring(flag.Length + 1);
            }
            return null;
        }
    }
}
