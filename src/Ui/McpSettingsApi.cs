/*
 * Defines a settings request body that holds an optional auto-start flag and optional named
 * boolean toggles.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace AutocadMcpAi.Ui;

public sealed record McpSettingsRequest(bool? autoStart, McpToggle[]? toggles);
public sealed record McpToggle(string key, bool value);
