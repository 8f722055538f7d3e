using System.ComponentModel;
using ModelContextProtocol.Server;

namespace AutocadMcpAi;

[McpServerToolType]
public sealed class WebAutoCadMcpTools
{
}
