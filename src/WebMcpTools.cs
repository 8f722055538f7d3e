/*
 * Declares, through the MCP SDK's attributes, the tool set offered to browser AI sites, where each
 * method forwards its arguments unchanged to the matching AutoCadMcpTools method and returns that
 * method's string. Two of the tools, cad_capabilities and cad_plan, add webSafe: true when
 * forwarding, so the shared implementation can shape its answer for this surface. Drawing follows
 * a call order: cad_capabilities' planBrief describes the operation format, start_cad_drawing_job
 * gives a job id, and the client then polls get_cad_drawing_job_status with that id.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;

namespace AutocadMcpAi;

/// <summary>
/// The web-safe surface (9 job-based tools) served to browser AI sites: no autocad_eval and no raw
/// command line; drawing goes through compiled plan jobs. Each tool delegates to AutoCadMcpTools.
/// </summary>
[McpServerToolType]
public sealed class WebAutoCadMcpTools
{
    /// <summary>
    /// BridgeService has no Description and is not a client argument: the MCP SDK fills it from the
    /// server's services, so each tool's schema shows only the described parameters.
    /// </summary>
    [McpServerTool(Name = "autocad_status"), Description("Semak sambungan ke AutoCAD: versi dan lukisan aktif, atau 'DISCONNECTED | sebab'.")]
    public static string AutoCadStatus(BridgeService bridge) => AutoCadMcpTools.AutoCadStatus(bridge);

    [McpServerTool(Name = "cad_capabilities"), Description("Keupayaan pelayan dan planBrief: format pelan JSON yang diterima oleh start_cad_drawing_job. Baca ini sebelum membina pelan.")]
    public static string CadCapabilities(BridgeService bridge) => AutoCadMcpTools.CadCapabilities(bridge, webSafe: true);

    [McpServerTool(Name = "cad_plan"), Description("Tukar niat CAD dalam bahasa biasa kepada pelan langkah dan senarai dimensi yang masih perlu diberi oleh pengguna. Tidak melukis.")]
    public static string CadPlan(BridgeService bridge, [Description("Niat CAD dalam bahasa semula jadi.")] string intent,
        [Description("true = utamakan lapisan profesional dan pengesahan.")] bool professional = true) =>
        AutoCadMcpTools.CadPlan(bridge, intent, professional, webSafe: true);

    /// <summary>
    /// The operations array reaches StartCadDrawingJob as JsonElement values with no check in this
    /// class, and the caller gets back whatever string the shared method returns, which the
    /// description names as the job_id.
    /// </summary>
    [McpServerTool(Name = "start_cad_drawing_job"), Description("Mulakan kerja lukisan di latar belakang daripada JSON array op pelan berurutan (format dalam planBrief cad_capabilities). Pulangkan job_id; pantau dengan get_cad_drawing_job_status.")]
    public static string StartCadDrawingJob(BridgeService bridge, [Description("Nama kerja.")] string name,
        [Description("JSON array op pelan berurutan, cth. [{\"op\":\"circle\",\"center\":[0,0],\"radius\":500},{\"op\":\"zoom\"}].")] JsonElement[] operations) =>
        AutoCadMcpTools.StartCadDrawingJob(bridge, name, operations);

    [McpServerTool(Name = "get_cad_drawing_job_status"), Description("Status kerja lukisan: QUEUED, RUNNING, COMPLETED atau FAILED (dengan ralat) dan kemajuannya.")]
    public static string GetCadDrawingJobStatus(BridgeService bridge, [Description("ID kerja daripada start_cad_drawing_job.")] string job_id) =>
        AutoCadMcpTools.GetCadDrawingJobStatus(bridge, job_id);

    /// <summary>
    /// professional defaults to true here, as in cad_plan, so a client that omits it gets the
    /// professional layer rules.
    /// </summary>
    [McpServerTool(Name = "cad_verify_drawing"), Description("Periksa lukisan aktif: bilangan entiti mengikut jenis dan lapisan, lapisan yang digunakan, dan semakan lapisan profesional.")]
    public static string CadVerifyDrawing(BridgeService bridge, [Description("true = guna peraturan lapisan profesional.")] bool professional = true) =>
        AutoCadMcpTools.CadVerifyDrawing(bridge, professional);

    [McpServerTool(Name = "autocad_command_protocol"), Description("Susunan prompt baris arahan bagi satu arahan asli AutoCAD; tanpa arahan: senarai arahan yang diketahui.")]
    public static string AutoCadCommandProtocol(BridgeService bridge, [Description("Nama atau alias arahan, cth. TEXT.")] string? command = null) =>
        AutoCadMcpTools.AutoCadCommandProtocol(bridge, command);

    /// <summary>
    /// The 1-200 and 1-50 ranges exist only in the descriptions; limit is forwarded without
    /// clamping here, so any range enforcement is up to AutoCadMcpTools.
    /// </summary>
    [McpServerTool(Name = "autocad_command_library"), Description("Cari pustaka arahan asli AutoCAD mengikut nama, alias atau perihalan Melayu.")]
    public static string AutoCadCommandLibrary(BridgeService bridge, [Description("Teks carian, cth. bulatan.")] string? query = null,
        [Description("Bilangan hasil (1-200).")] int limit = 50) =>
        AutoCadMcpTools.AutoCadCommandLibrary(bridge, query, limit);

    [McpServerTool(Name = "yqarch_search"), Description("Cari katalog arahan YQArch (dinding, pintu, tingkap, dimensi, dll.) dengan bahasa biasa atau nama/alias arahan.")]
    public static string YqArchSearch(BridgeService bridge, [Description("Pertanyaan, cth. pintu.")] string query,
        [Description("Bilangan padanan maksimum (1-50).")] int limit = 12) =>
        AutoCadMcpTools.YqArchSearch(bridge, query, limit);
}
