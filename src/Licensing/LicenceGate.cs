/*
 * Decides whether the MCP server may start by turning a locally stored licence record into a
 * state, a message and a plan. It also keeps that record current through a licence server client.
 * Initialize or InitializeAsync must run first: they load the record and check for a rolled-back
 * clock. Server replies pass through ApplyAsync, or SetFromCode on failure, and every successful
 * change is saved before Evaluate recomputes the public properties. Each state change fires
 * Changed, so listeners re-read State, Message and the other properties.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AutocadMcpAi.Licensing
{
    /// <summary>Runs on app start; decides whether MCP may start.</summary>
    public sealed class LicenceGate
    {
        /// <summary>
        /// Days past TokenValidUntilUtc during which a non-trial record with a token stays in Grace
        /// instead of NeedsOnline.
        /// </summary>
        private const int OfflineToleranceDays = 14;
        /// <summary>
        /// Length of a trial started without reaching the server, counted from
        /// OfflineTrialStartedUtc.
        /// </summary>
        private const int OfflineTrialDays = 7;
        private const int RenewalReminderDays = 30;

        public LicenceState State { get; private set; } = LicenceState.Unknown;
        public string Message { get; private set; } = "";
        public string Plan { get; private set; } = "";
        public DateTime? ExpiresOnUtc { get; private set; }
        public string? Key => _record?.Key;

        public event Action? Changed;

        private readonly LicenceClient _client = new LicenceClient();
        private LicenceRecord? _record;

        public bool ClockSuspect { get; private set; }

        /// <summary>
        /// Must match the state set that EvaluateForDiagnostics treats as runnable.
        /// </summary>
        public bool CanRunMcp
        {
            get
            {
                return State == LicenceState.Trial
                    || State == LicenceState.Active
                    || State == LicenceState.Grace;
            }
        }

        /// <summary>
        /// True when no token is held, when the token is within 7 days of its validity end, or when
        /// the state already requires going online.
        /// </summary>
        public bool NeedsHeartbeat
        {
            get
            {
                if (_record?.Token == null)
                    return true;
                if (DateTime.UtcNow >= _record.TokenValidUntilUtc.AddDays(-7))
                    return true;
                return State == LicenceState.NeedsOnline;
            }
        }

        public int? DaysLeft
        {
            get
            {
                if (!ExpiresOnUtc.HasValue)
                    return null;
                var left = ExpiresOnUtc.Value - DateTime.UtcNow;
                // Rounds partial days up and clamps past expiry to zero. For example, 2.1 days
                // left gives 3, and a time already passed gives 0.
                return (int)Math.Max(0, Math.Ceiling(left.TotalDays));
            }
        }

        public bool ShouldRemindRenewal
        {
            get
            {
                var d = DaysLeft;
                return d.HasValue && d.Value <= RenewalReminderDays;
            }
        }

        public void Initialize()
        {
            _record = LicenceStore.Load();
            // Runs before Evaluate so that InitializeAsync can see the flag. Evaluate itself
            // ignores it.
            ClockSuspect = LicenceStore.ClockLooksRolledBack(_record);
            Evaluate();
        }

        public async Task InitializeAsync(CancellationToken ct = default)
        {
            Initialize();

            // A suspect clock overrides whatever Evaluate produced, and no network call is made.
            if (ClockSuspect)
            {
                State = LicenceState.NeedsOnline;
                Message = "Jam sistem kelihatan diundur. Sambung internet untuk pengesahan.";
                Raise();
                return;
            }

            // An offline trial record has no token, so each start retries the server trial until
            // one succeeds.
            if (_record?.Token == null)
            {
                await StartTrialAsync(ct);
                return;
            }

            if (NeedsHeartbeat)
                await RefreshAsync(ct);
        }

        private void Evaluate()
        {
            ExpiresOnUtc = _record?.ExpiresOnUtc;
            var (state, msg, plan) = EvaluateRecord(_record);
            State = state;
            Message = msg;
            Plan = plan;
            Raise();
        }

        private static (LicenceState State, string Message, string Plan) EvaluateRecord(LicenceRecord? record)
        {
            if (record == null)
                return (LicenceState.Unknown, "Belum diaktifkan.", "");

            var plan = record.Plan ?? "";
            bool isTrial = IsTrialRecord(record);

            // Trial records are checked before any token test, so a tokenless offline trial counts
            // as Trial until ExpiresOnUtc.
            if (isTrial)
            {
                if (record.ExpiresOnUtc.HasValue && record.ExpiresOnUtc.Value <= DateTime.UtcNow)
                    return (LicenceState.Expired, "Cubaan 7 hari telah tamat. Sila beli lesen untuk terus menggunakan aplikasi.", plan);
                return (LicenceState.Trial, "Cubaan sedang berjalan.", plan);
            }

            if (record.ExpiresOnUtc.HasValue && record.ExpiresOnUtc.Value <= DateTime.UtcNow)
                return (LicenceState.Expired, "Lesen tamat tempoh. Sila perbaharui.", plan);

            if (record.Token != null && DateTime.UtcNow <= record.TokenValidUntilUtc)
                return (LicenceState.Active, "Lesen aktif.", plan);

            // Example: with a token valid until day 0, day 10 gives Grace and day 15 gives
            // NeedsOnline.
            if (record.Token != null && DateTime.UtcNow <= record.TokenValidUntilUtc.AddDays(OfflineToleranceDays))
                return (LicenceState.Grace, "Luar talian — pengesahan diperlukan tidak lama lagi.", plan);

            return (LicenceState.NeedsOnline, "Pengesahan dalam talian diperlukan.", plan);
        }

        private static bool IsTrialPlan(string plan)
        {
            // An empty or missing plan counts as a trial, so such records follow the trial rules.
            if (string.IsNullOrWhiteSpace(plan))
                return true;
            var p = plan.Trim();
            if (p.Equals("cubaan", StringComparison.OrdinalIgnoreCase))
                return true;
            if (p.Equals("trial", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        private static bool IsTrialRecord(LicenceRecord record)
        {
            if (record == null)
                return false;
            if (IsTrialPlan(record.Plan))
                return true;
            var key = record.Key;
            // A key with the fixed trial prefix also marks the record as a trial, whatever its
            // plan says.
            return !string.IsNullOrWhiteSpace(key) && key.StartsWith("CYNERO-CUBAAN-", StringComparison.OrdinalIgnoreCase);
        }

        // Internal: diagnostics reuse gate logic without mutating state.
        internal static (LicenceState State, bool CanRunMcp, string Message) EvaluateForDiagnostics(LicenceRecord? record)
        {
            var (state, msg, _) = EvaluateRecord(record);
            return (state, state == LicenceState.Trial || state == LicenceState.Active || state == LicenceState.Grace, msg);
        }

        private void SetFromCode(string? code, string? message)
        {
            Message = message ?? "";
            // Unknown or null codes keep the current State, but Message is still replaced.
            State = code switch
            {
                "REVOKED" => LicenceState.Revoked,
                "EXPIRED" => LicenceState.Expired,
                "DEVICE_LIMIT" => LicenceState.DeviceLimit,
                "NOT_FOUND" => LicenceState.NotFound,
                "TOKEN_INVALID" => LicenceState.NeedsOnline,
                _ => State,
            };
            Raise();
        }

        public async Task<bool> StartTrialAsync(CancellationToken ct = default)
        {
            var res = await _client.TrialAsync(null, ct);
            if (res.Ok && res.Token != null)
            {
                _record = new LicenceRecord
                {
                    Key = res.Key,
                    Token = res.Token,
                    TokenValidUntilUtc = ParseUtc(res.TokenValidUntil) ?? DateTime.UtcNow.AddDays(14),
                    ExpiresOnUtc = ParseUtc(res.ExpiresOn) ?? DateTime.UtcNow.AddDays(7),
                    Plan = "cubaan",
                    FirstSeenUtc = _record?.FirstSeenUtc ?? DateTime.UtcNow,
                    LastServerTalkUtc = DateTime.UtcNow,
                };
                LicenceStore.Save(_record);
                Evaluate();
                return true;
            }

            if (string.Equals(res.Code, "OFFLINE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(res.Code, "TIMEOUT", StringComparison.OrdinalIgnoreCase))
            {
                // Reuses the first offline start so that repeated offline attempts cannot extend
                // the trial window.
                var start = _record?.OfflineTrialStartedUtc ?? DateTime.UtcNow;
                _record = new LicenceRecord
                {
                    Key = _record?.Key,
                    Token = null,
                    TokenValidUntilUtc = DateTime.UtcNow.AddDays(OfflineTrialDays),
                    ExpiresOnUtc = start.AddDays(OfflineTrialDays),
                    Plan = "cubaan",
                    FirstSeenUtc = _record?.FirstSeenUtc ?? DateTime.UtcNow,
                    LastServerTalkUtc = _record?.LastServerTalkUtc ?? default,
                    OfflineTrialStartedUtc = start,
                };
                LicenceStore.Save(_record);
                Evaluate();
                // Set after Evaluate so that this text replaces the evaluated message. Changed
                // therefore fires twice.
                Message = "Cubaan luar talian — sambung internet untuk pengesahan.";
                Raise();
                return true;
            }

            SetFromCode(res.Code, res.Message);
            return false;
        }

        public async Task<bool> ActivateAsync(string key, CancellationToken ct = default)
        {
            var res = await _client.ActivateAsync(key, ct);
            return await ApplyAsync(res, ct);
        }

        public async Task<bool> TransferAsync(string key, CancellationToken ct = default)
        {
            var res = await _client.TransferAsync(key, ct);
            return await ApplyAsync(res, ct);
        }

        public async Task<bool> ClaimAsync(CancellationToken ct = default)
        {
            var res = await _client.ClaimAsync(ct);
            if (!res.Ok)
                return false;
            // When the server confirms without issuing a new token and a token is already held,
            // nothing is changed or saved.
            if (res.Token == null && res.TokenValidUntil != null && _record?.Token != null)
                return true;
            return await ApplyAsync(res, ct);
        }

        public async Task<bool> RefreshAsync(CancellationToken ct = default)
        {
            // Without a token there is nothing to send as a heartbeat, so a trial is requested
            // instead.
            if (_record?.Token == null)
                return await StartTrialAsync(ct);

            var res = await _client.HeartbeatAsync(_record.Token, ct);
            return await ApplyAsync(res, ct);
        }

        /// <summary>
        /// The work is synchronous. It returns completed tasks so that it fits the async call
        /// chains.
        /// </summary>
        private Task<bool> ApplyAsync(LicenceResponse response, CancellationToken ct)
        {
            if (!response.Ok)
            {
                SetFromCode(response.Code, response.Message);
                return Task.FromResult(false);
            }

            if (_record == null)
                _record = new LicenceRecord { FirstSeenUtc = DateTime.UtcNow };

            if (response.Key != null)
                _record.Key = response.Key;
            if (response.Token != null)
                _record.Token = response.Token;
            _record.TokenValidUntilUtc = ParseUtc(response.TokenValidUntil) ?? DateTime.UtcNow.AddDays(14);
            // Not defaulted. A missing expiry leaves the licence without an end date, which
            // SummaryLine shows as Lifetime.
            _record.ExpiresOnUtc = ParseUtc(response.ExpiresOn);
            _record.Plan = response.Plan ?? _record.Plan;
            _record.LastServerTalkUtc = DateTime.UtcNow;
            // Reaching the server clears both the offline trial start and the clock suspicion
            // before re-evaluation.
            _record.OfflineTrialStartedUtc = null;

            LicenceStore.Save(_record);
            ClockSuspect = false;
            Evaluate();
            return Task.FromResult(true);
        }

        public string SummaryLine
        {
            get
            {
                var plan = string.IsNullOrWhiteSpace(Plan) ? "—" : Plan;
                if (ExpiresOnUtc.HasValue)
                    return $"{State} · {plan} · {ExpiresOnUtc.Value.ToLocalTime():yyyy-MM-dd}";
                // Without an expiry, only a Trial state is labelled Trial. Every other state is
                // labelled Lifetime.
                return (State == LicenceState.Trial ? "Trial" : "Lifetime") + " · " + plan;
            }
        }

        private void Raise() => Changed?.Invoke();

        private static DateTime? ParseUtc(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            var s = value.Trim();
            // Values with no trailing Z and no plus sign are read as UTC+8. For example, 10:00
            // becomes 02:00 UTC.
            if (!s.EndsWith("Z", StringComparison.OrdinalIgnoreCase) && !s.Contains('+'))
                s += "+08:00";
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var dt))
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return null;
        }
    }
}
