/*
 * Plans and drives the drawing of a fixed three-bedroom house layout in AutoCAD, one command per
 * call. BuildThreeBedroomHouse and GetHouseRecipe only validate inputs and return descriptive
 * objects. BuildThreeBedroomHousePhase does the drawing: walls and openings go through the YQArch
 * service, while dimensions, labels, audit and zoom go through the raw AutoCAD adapter. No state
 * is kept between calls, and every step recomputes the whole layout from its arguments and returns
 * the phase and step to call next. A caller must therefore repeat the same dimensions on every
 * call and follow the returned nextPhase/nextStep chain from prepare 0 until nextPhase is done.
 */
using AutocadMcpAi.AutoCAD;

namespace AutocadMcpAi.YQArch
{
    /// <summary>
    /// High-level YQArch workflows for architectural tasks.
    /// </summary>
    public sealed class YqArchArchitectService
    {
        /// <summary>
        /// Runs YQArch commands and reports or bootstraps its runtime; only the prepare, walls and
        /// openings phases use it.
        /// </summary>
        private readonly YqArchService _yq;
        /// <summary>
        /// Sends plain AutoCAD command strings; used for dimensions, labels and the two finish
        /// steps.
        /// </summary>
        private readonly IAutoCadAdapter _adapter;

        public YqArchArchitectService(YqArchService yq, IAutoCadAdapter adapter)
        {
            _yq = yq;
            _adapter = adapter;
        }

        /// <summary>
        /// Returns the staged execution plan for a residential house. The caller must supply
        /// explicit ground-floor dimensions; the server does not guess room sizes.
        /// </summary>
        public object BuildThreeBedroomHouse(double widthMm, double depthMm, double wallThicknessMm, double bedroomDepthMm,
            bool includeDimensions, bool includeLabels, bool ensureLoaded)
        {
            // Only validates and echoes the inputs; no CAD command runs here. The phases array
            // lists the order in which BuildThreeBedroomHousePhase chains its steps.
            Validate(widthMm, depthMm, wallThicknessMm, bedroomDepthMm);
            return new
            {
                tool = "architecture.house.3bed.staged",
                status = "STAGED_EXECUTION_REQUIRED",
                message =
                    "Bulk house execution is disabled. Execute exactly one yqarch_build_house_3bed_staged step at a time.",
                firstStep = new
                {
                    phase = "prepare",
                    step = 0
                },
                phases = new[] { "prepare", "walls", "openings", "dimensions", "labels", "finish" },
                parameters = new
                {
                    widthMm,
                    depthMm,
                    wallThicknessMm,
                    bedroomDepthMm,
                    includeDimensions,
                    includeLabels,
                    ensureLoaded
                }
            };
        }

        /// <summary>
        /// Execute exactly one step of the 3-bedroom recipe. Returns the remaining
        /// work in <c>nextPhase</c>/<c>nextStep</c>; callers must stop when <c>nextPhase</c> is <c>done</c>.
        /// </summary>
        public object BuildThreeBedroomHousePhase(string phase, int step, double widthMm, double depthMm,
            double wallThicknessMm, double bedroomDepthMm, bool includeDimensions, bool includeLabels, bool ensureLoaded)
        {
            // Validation repeats on every step because nothing from earlier steps is kept; the
            // layout below is rebuilt from these arguments each time.
            Validate(widthMm, depthMm, wallThicknessMm, bedroomDepthMm);
            // Null becomes empty, which then fails the phase check and throws ArgumentException.
            // Lowercasing here lets the switch compare exact strings.
            phase = (phase ?? string.Empty).Trim().ToLowerInvariant();
            if (!new[] { "prepare", "walls", "openings", "dimensions", "labels", "finish" }.Contains(phase, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException("phase must be prepare, walls, openings, dimensions, labels, or finish.", nameof(phase));
            // Only the lower bound is checked here; each phase checks the upper bound against its
            // own step count.
            if (step < 0)
                throw new ArgumentOutOfRangeException(nameof(step), "step must be zero or greater.");

            var w = widthMm;
            var d = depthMm;
            var bedroom = bedroomDepthMm;
            // Layout uses x from 0 to w and y from 0 to d. Three equal bedroom columns sit above
            // the divider at y = bedroomDepthMm, and the common zone lies below it. With w =
            // 12000, roomW = 4000 and serviceW = min(3000, 3000) = 3000; with w = 9000, serviceW =
            // 2250.
            var roomW = w / 3.0;
            var serviceW = Math.Min(3000.0, w * 0.25);
            // Fixed kitchen/bath split height. Validate keeps bedroomDepthMm at least 3000, so
            // this always lies below the divider and the kitchen gets the band between 2500 and
            // the divider.
            var bathSplitY = 2500.0;
            // Only prepare, walls and openings drive YQArch commands, so only they check its
            // status. Dimensions, labels and finish go straight to the adapter and skip this round
            // trip. Any runtime_loaded value other than "LOADED" bootstraps the runtime.
            if ((phase == "prepare" || phase == "walls" || phase == "openings") && ensureLoaded)
            {
                // Runs on every step of these three phases, not once per build, so each wall or
                // opening step also costs a status query.
                var status = _yq.Status(true);
                var loaded = GetPropertyString(status, "runtime_loaded");
                if (!loaded.Equals("LOADED", StringComparison.OrdinalIgnoreCase))
                    _yq.BootstrapRuntime();
            }

            switch (phase)
            {
                case "prepare":
                    // Prepare draws nothing; its work is the status/bootstrap block above, which
                    // only runs when ensureLoaded is true.
                    if (step != 0)
                        throw new ArgumentOutOfRangeException(nameof(step), "prepare has exactly one step: 0.");
                    return StepResult("prepare", step, new { phase = "prepare", action = "YQArch status/bootstrap", result = "READY" }, true, "walls", 0);
                case "walls":
                {
                    // Nine segments, steps 0 to 8: four perimeter walls, the zone divider, two
                    // bedroom partitions, the service-column wall and the kitchen/bath split.
                    var segments = BuildWallSegments(w, d, bedroom, roomW, serviceW, bathSplitY).ToArray();
                    EnsureStep(step, segments.Length, phase);
                    var segment = segments[step];
                    // The argument list is fixed: the literal T, the thickness, the start point,
                    // the end point and a final empty entry, with points formatted as x,y by F.
                    var result = _yq.Execute(
                        "yq_wall",
                        new[] { "T", F(wallThicknessMm), F(segment.X1) + "," + F(segment.Y1), F(segment.X2) + "," + F(segment.Y2), "" },
                        true);
                    // After the last wall the chain moves to openings at step 0; otherwise it
                    // advances within walls.
                    var done = step == segments.Length - 1;
                    return StepResult(
                        "walls",
                        step,
                        new
                        {
                            phase = "wall",
                            command = "yq_wall",
                            alias = "ww",
                            step,
                            totalSteps = segments.Length,
                            start = new[] { segment.X1, segment.Y1 },
                            end = new[] { segment.X2, segment.Y2 },
                            thicknessMm = wallThicknessMm,
                            raw = Trim(result, 300)
                        },
                        done,
                        nextPhase: done ? "openings" : "walls",
                        nextStep: done ? 0 : step + 1);
                }
                case "openings":
                {
                    // Ten openings, steps 0 to 9: five doors, then five windows, in the order
                    // BuildOpenings yields them.
                    var openings = BuildOpenings(w, d, bedroom, roomW, serviceW, bathSplitY).ToArray();
                    EnsureStep(step, openings.Length, phase);
                    var opening = openings[step];
                    // WidthMm is only echoed in the result; the command itself receives the two
                    // end points on the wall line and the empty final entry.
                    var result = _yq.Execute(
                        opening.Command,
                        new[] { F(opening.X1) + "," + F(opening.Y1), F(opening.X2) + "," + F(opening.Y2), "" },
                        true);
                    // After the last opening, the next phase skips dimensions and/or labels when
                    // their flags are false and falls through to finish.
                    var done = step == openings.Length - 1;
                    return StepResult(
                        "openings",
                        step,
                        new
                        {
                            kind = opening.Kind,
                            command = opening.Command,
                            alias = opening.Alias,
                            step,
                            totalSteps = openings.Length,
                            start = new[] { opening.X1, opening.Y1 },
                            end = new[] { opening.X2, opening.Y2 },
                            widthMm = opening.WidthMm,
                            raw = Trim(result, 300)
                        },
                        done,
                        nextPhase: done ? (includeDimensions ? "dimensions" : includeLabels ? "labels" : "finish") : "openings",
                        nextStep: done ? 0 : step + 1);
                }
                case "dimensions":
                    // A disabled phase returns at once as done and names the following phase; the
                    // step value is not checked on this path.
                    if (!includeDimensions)
                        return StepResult("dimensions", step, new { phase = "dimensions", action = "skipped" }, true, includeLabels ? "labels" : "finish", 0);
                    {
                        // Nine dimensions, steps 0 to 8.
                        var dimensions = BuildDimensions(w, d, bedroom, roomW, serviceW, bathSplitY).ToArray();
                        EnsureStep(step, dimensions.Length, phase);
                        var dim = dimensions[step];
                        // DIMLINEAR gets the two measured points and then a third point that
                        // places the dimension line, offset outside the wall it measures.
                        var result = _adapter.Execute($"_.DIMLINEAR {F(dim.X1)},{F(dim.Y1)} {F(dim.X2)},{F(dim.Y2)} {F(dim.X3)},{F(dim.Y3)}");
                        var done = step == dimensions.Length - 1;
                        var next = done ? (includeLabels ? "labels" : "finish") : "dimensions";
                        return StepResult(
                            "dimensions",
                            step,
                            new { phase = "dimension", step, totalSteps = dimensions.Length, purpose = dim.Purpose, raw = Trim(result, 300) },
                            done,
                            next,
                            done ? 0 : step + 1);
                    }
                case "labels":
                    // As with dimensions, a disabled labels phase is reported done at any step and
                    // points straight to finish.
                    if (!includeLabels)
                        return StepResult("labels", step, new { phase = "labels", action = "skipped" }, true, "finish", 0);
                    {
                        // Six labels, steps 0 to 5.
                        var labels = BuildLabels(w, d, bedroom, roomW, serviceW, bathSplitY).ToArray();
                        EnsureStep(step, labels.Length, phase);
                        var label = labels[step];
                        // -TEXT with middle-centre justification at the label point, height 250,
                        // rotation 0, followed by the escaped text.
                        var textStyle = "_.-TEXT J MC " + F(label.X) + "," + F(label.Y) + " 250 0 " + EscapeCadText(label.Text);
                        var result = _adapter.Execute(textStyle);
                        var done = step == labels.Length - 1;
                        return StepResult(
                            "labels",
                            step,
                            new { phase = "label", step, totalSteps = labels.Length, text = label.Text, raw = Trim(result, 250) },
                            done,
                            done ? "finish" : "labels",
                            done ? 0 : step + 1);
                    }
                case "finish":
                    // Finish has two steps. Step 0 runs AUDIT with done=false because the phase is
                    // not yet complete. Step 1 zooms to extents and returns nextPhase done, which
                    // ends the chain.
                    if (step == 0)
                        return StepResult("finish", step, new { phase = "verify", step = 0, command = "AUDIT", raw = Trim(_adapter.Execute("_.AUDIT _Y"), 300) }, false, "finish", 1);
                    if (step == 1)
                        return StepResult("finish", step, new { phase = "zoom_extents", step = 1, command = "ZOOM EXTENTS", raw = Trim(_adapter.Execute("_.ZOOM _E"), 300) }, true, "done", 0);
                    throw new ArgumentOutOfRangeException(nameof(step), "finish has exactly two steps: 0=AUDIT, 1=ZOOM EXTENTS.");
                default:
                    throw new ArgumentException("Unsupported phase.", nameof(phase));
            }
        }

        /// <summary>
        /// Builds the common envelope for every executed step. Here done means the current phase
        /// has no further steps, not that the house is finished. The build is complete only when
        /// nextPhase is done, and the instruction text switches accordingly.
        /// </summary>
        private static object StepResult(string phase, int step, object result, bool done, string nextPhase, int nextStep)
        {
            return new
            {
                tool = "architecture.house.3bed.atomic",
                phase,
                step,
                done,
                result,
                nextPhase,
                nextStep,
                instruction = nextPhase == "done"
                    ? "HOUSE_BUILD_COMPLETE. Verify the drawing visually in AutoCAD."
                    : $"Execute ONLY the next atomic step by calling yqarch_build_house_3bed_staged with phase='{nextPhase}', step={nextStep}. Do not call send_autocad_command for the next step and do not combine steps."
            };
        }

        /// <summary>
        /// Throws when step is past the last index of a phase with count steps; walls, with count
        /// 9, rejects step 9. Negative steps were already rejected by the caller.
        /// </summary>
        private static void EnsureStep(int step, int count, string phase)
        {
            if (step >= count)
                throw new ArgumentOutOfRangeException(nameof(step), $"{phase} has {count} steps (0 to {count - 1}).");
        }

        /// <summary>
        /// Returns a high-level AutoCAD recipe for common YQArch requests without executing
        /// CAD commands. Useful for planning and for callers that cannot yet execute multiple
        /// independent YQArch operations.
        /// </summary>
        public object GetHouseRecipe(double widthMm, double depthMm, double wallThicknessMm, double bedroomDepthMm)
        {
            // Descriptive only: nothing is sent to YQArch or AutoCAD. livingDiningWidth is the
            // width left after the service column, for example 12000 - 3000 = 9000.
            Validate(widthMm, depthMm, wallThicknessMm, bedroomDepthMm);
            var roomW = widthMm / 3.0;
            var serviceW = Math.Min(3000.0, widthMm * 0.25);
            return new
            {
                requestType = "3-bedroom house",
                geometryMm = new { width = widthMm, depth = depthMm, wall = wallThicknessMm, bedroomZoneDepth = bedroomDepthMm, rooms = 3, roomColumnWidth = roomW, livingDiningWidth = widthMm - serviceW },
                requiredYqArchCapabilities = new[]
                {
                    "yqarch_status",
                    "yqarch_bootstrap",
                    "yq_wall (ww) for the envelope and partitions",
                    "yq_door (AD2) for door openings",
                    "yq_win (AW2) for window openings",
                    "yq_dim_linear (dd) for overall/room dimensions",
                    "yqarch_status + AutoCAD inspection after execution"
                },
                note =
                    "Do not guess prompt order for an unknown YQArch command. Use yqarch_search/yqarch_help first. This recipe is the validated high-level path for the 3-bedroom example."
            };
        }

        /// <summary>
        /// Walls are yielded in drawing order and a step index selects one by position, so
        /// reordering or inserting segments changes what each step number draws. ySplit receives
        /// bedroomDepthMm and serves as the divider's y.
        /// </summary>
        private static IEnumerable<WallSegment> BuildWallSegments(double w, double d, double ySplit, double roomW,
            double serviceW, double bathSplitY)
        {
            // Exterior perimeter
            yield return new WallSegment(0, 0, w, 0);
            yield return new WallSegment(w, 0, w, d);
            yield return new WallSegment(w, d, 0, d);
            yield return new WallSegment(0, d, 0, 0);
            // Bedroom/common-zone divider and two internal bedroom partitions
            yield return new WallSegment(0, ySplit, w, ySplit);
            // Partitions at roomW and 2·roomW split the band from ySplit to d into three equal
            // bedrooms.
            yield return new WallSegment(roomW, ySplit, roomW, d);
            yield return new WallSegment(roomW * 2, ySplit, roomW * 2, d);
            // Kitchen/bathroom service column and kitchen/bath split
            yield return new WallSegment(serviceW, 0, serviceW, ySplit);
            yield return new WallSegment(0, bathSplitY, serviceW, bathSplitY);
        }

        private static IEnumerable<Opening> BuildOpenings(double w, double d, double ySplit, double roomW,
            double serviceW, double bathSplitY)
        {
            // Entrance door: a 900 mm gap centred on the front wall, spanning x 5550 to 6450 when
            // w = 12000.
            yield return new Opening("door", "yq_door", "AD2", w / 2 - 450, 0, w / 2 + 450, 0, 900);
            var bedroomDoor1 = roomW / 2;
            var bedroomDoor2 = roomW * 1.5;
            var bedroomDoor3 = roomW * 2.5;
            // Bedroom doors are centred in each column on the divider; with roomW = 4000 the
            // centres are 2000, 6000 and 10000.
            yield return new Opening("door", "yq_door", "AD2", bedroomDoor1 - 450, ySplit, bedroomDoor1 + 450, ySplit, 900);
            yield return new Opening("door", "yq_door", "AD2", bedroomDoor2 - 450, ySplit, bedroomDoor2 + 450, ySplit, 900);
            yield return new Opening("door", "yq_door", "AD2", bedroomDoor3 - 450, ySplit, bedroomDoor3 + 450, ySplit, 900);
            // The bath door is vertical, on the service-column wall, centred at y = 1250 and 800
            // mm wide.
            yield return new Opening("door", "yq_door", "AD2", serviceW, bathSplitY / 2 - 400, serviceW, bathSplitY / 2 + 400, 800);
            for (var i = 0; i < 3; i++)
            {
                // Each bedroom gets a 1500 mm window centred in its column on the back wall at y =
                // d.
                var wx = roomW * i + roomW / 2;
                yield return new Opening("window", "yq_win", "AW2", wx - 750, d, wx + 750, d, 1500);
            }
            // The front window sits 1500 to 3000 mm right of the service wall, spanning 4500 to
            // 6000 when serviceW = 3000.
            yield return new Opening("window", "yq_win", "AW2", serviceW + 1500, 0, serviceW + 3000, 0, 1500);
            // Side window on the right wall, centred in the common zone at ySplit / 2.
            yield return new Opening("window", "yq_win", "AW2", w, ySplit / 2 - 750, w, ySplit / 2 + 750, 1500);
        }

        private static IEnumerable<DimensionSpec> BuildDimensions(double w, double d, double ySplit, double roomW,
            double serviceW, double bathSplitY)
        {
            // Each spec holds two measured points and a line-placement point, with offsets that
            // keep the dimension outside the plan. The overall-width line sits 1200 below the
            // front wall.
            yield return new DimensionSpec("overall width", 0, 0, w, 0, w / 2, -1200);
            yield return new DimensionSpec("overall depth", w, 0, w, d, w + 1200, d / 2);
            yield return new DimensionSpec("bedroom width 1", 0, d, roomW, d, roomW / 2, d + 800);
            yield return new DimensionSpec("bedroom width 2", roomW, d, roomW * 2, d, roomW * 1.5, d + 800);
            yield return new DimensionSpec("bedroom width 3", roomW * 2, d, w, d, roomW * 2.5, d + 800);
            // Bedroom and bathroom depths are placed left of the plan at x = -900 and -600; the
            // common-zone depth sits right of it at w + 900.
            yield return new DimensionSpec("bedroom depth", 0, ySplit, 0, d, -900, (ySplit + d) / 2);
            yield return new DimensionSpec("common-zone depth", w, 0, w, ySplit, w + 900, ySplit / 2);
            yield return new DimensionSpec("service zone width", 0, 0, serviceW, 0, serviceW / 2, -700);
            yield return new DimensionSpec("bathroom depth", 0, 0, 0, bathSplitY, -600, bathSplitY / 2);
        }

        private static IEnumerable<LabelSpec> BuildLabels(double w, double d, double ySplit, double roomW,
            double serviceW, double bathSplitY)
        {
            // Labels are centred in each room. Bedrooms sit at mid-height of the band from ySplit
            // to d, which gives y = 7000 for ySplit 4000 and d 10000.
            yield return new LabelSpec("BEDROOM 1", roomW / 2, ySplit + (d - ySplit) / 2);
            yield return new LabelSpec("BEDROOM 2", roomW * 1.5, ySplit + (d - ySplit) / 2);
            yield return new LabelSpec("BEDROOM 3", roomW * 2.5, ySplit + (d - ySplit) / 2);
            // The living/dining label is centred over the width right of the service column and
            // lifted 350 above the common zone's mid-height.
            yield return new LabelSpec("LIVING / DINING", serviceW + (w - serviceW) / 2, ySplit / 2 + 350);
            // Kitchen sits in the band between bathSplitY and ySplit, and the bath in the band
            // below bathSplitY.
            yield return new LabelSpec("KITCHEN", serviceW / 2, bathSplitY + (ySplit - bathSplitY) / 2);
            yield return new LabelSpec("BATH", serviceW / 2, bathSplitY / 2);
        }

        /// <summary>
        /// All bounds are inclusive. The bedroom check depends on depth: depthMm 7000 allows
        /// bedroomDepthMm 3000 to 4500, which leaves at least 2500 between the divider and the back
        /// wall.
        /// </summary>
        private static void Validate(double widthMm, double depthMm, double wallThicknessMm, double bedroomDepthMm)
        {
            if (widthMm < 9000 || widthMm > 30000)
                throw new ArgumentOutOfRangeException(nameof(widthMm), "House width must be 9000-30000 mm.");
            if (depthMm < 7000 || depthMm > 25000)
                throw new ArgumentOutOfRangeException(nameof(depthMm), "House depth must be 7000-25000 mm.");
            if (wallThicknessMm < 100 || wallThicknessMm > 400)
                throw new ArgumentOutOfRangeException(nameof(wallThicknessMm), "Wall thickness must be 100-400 mm.");
            if (bedroomDepthMm < 3000 || bedroomDepthMm > depthMm - 2500)
                throw new ArgumentOutOfRangeException(nameof(bedroomDepthMm), "Bedroom zone depth is not valid for the supplied house depth.");
        }

        /// <summary>
        /// Formats with up to three decimals in the invariant culture, so the decimal separator is
        /// always a point and never collides with the comma in x,y pairs. For example, 4000/3
        /// becomes 1333.333 and 3000 stays 3000.
        /// </summary>
        private static string F(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again.
        /// </summary>
        private static string EscapeCadText(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");

        /// <summary>
        /// Shortens command output for the step result. Null or whitespace gives empty, line breaks
        /// become spaces, and text longer than max characters is cut to max with an ellipsis
        /// appended.
        /// </summary>
        private static string Trim(string text, int max)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return text.Length <= max ? text : text[..max] + "…";
        }

        /// <summary>
        /// Reads a public property by reflection from the status object. A missing property or a
        /// null value yields empty, which the caller treats as not loaded.
        /// </summary>
        private static string GetPropertyString(object value, string propertyName)
        {
            var property = value.GetType().GetProperty(propertyName);
            return property?.GetValue(value)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Geometry records in millimetres; the build methods create them and the phase method
        /// reads their fields into command arguments.
        /// </summary>
        private readonly record struct WallSegment(double X1, double Y1, double X2, double Y2);
        private readonly record struct Opening(string Kind, string Command, string Alias, double X1, double Y1, double X2, double Y2, double WidthMm);
        private readonly record struct DimensionSpec(string Purpose, double X1, double Y1, double X2, double Y2, double X3, double Y3);
        private readonly record struct LabelSpec(string Text, double X, double Y);
    }
}
