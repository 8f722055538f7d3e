namespace AutocadMcpAi.Licensing;

/// <summary>The licence state as localised text for the log, the licence menu and the dialogs.</summary>
public static class LicenceText
{
    /// <summary>Several lines: state, plan, expiry, days left (when the licence expires) and the gate's message.</summary>
    public static string Describe(LicenceGate gate)
    {
        var lines = new List<string>
        {
            Localization.T("lic.text.state", StateName(gate.State)),
            Localization.T("lic.text.plan", string.IsNullOrWhiteSpace(gate.Plan) ? "—" : gate.Plan),
            gate.ExpiresOnUtc.HasValue
                ? Localization.T("lic.text.expires", gate.ExpiresOnUtc.Value.ToLocalTime().ToString("yyyy-MM-dd"))
                : Localization.T("lic.text.noExpiry"),
        };
        if (gate.DaysLeft.HasValue) lines.Add(Localization.T("lic.text.daysLeft", gate.DaysLeft.Value));
        if (!string.IsNullOrWhiteSpace(gate.Message)) lines.Add(gate.Message);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>One short phrase for the menu title, e.g. "Trial (5 days)".</summary>
    public static string Short(LicenceGate gate)
        => gate.DaysLeft.HasValue && gate.CanRunMcp
            ? Localization.T("lic.text.short", StateName(gate.State), gate.DaysLeft.Value)
            : StateName(gate.State);

    private static string StateName(LicenceState state) => state switch
    {
        LicenceState.Trial => Localization.T("lic.state.trial"),
        LicenceState.Active => Localization.T("lic.state.active"),
        LicenceState.Grace => Localization.T("lic.state.grace"),
        LicenceState.Expired => Localization.T("lic.state.expired"),
        LicenceState.Revoked => Localization.T("lic.state.revoked"),
        LicenceState.DeviceLimit => Localization.T("lic.state.deviceLimit"),
        LicenceState.NotFound => Localization.T("lic.state.notFound"),
        LicenceState.NeedsOnline => Localization.T("lic.state.needsOnline"),
        _ => Localization.T("lic.state.unknown"),
    };
}
