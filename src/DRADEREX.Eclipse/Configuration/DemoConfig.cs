/*
 * Plain settings classes that describe demo content with no logic of their own: devices,
 * pathfinders, andon sequences, wallboard definitions and playlist slides, segment aliases and
 * geometry, tooling profiles, punch patterns, and shape aliases and geometry. Nested types link
 * them: a wallboard definition holds DemoWallboardParams, segment geometry holds direction rules
 * and corrections, and a punch pattern holds punches. Required strings default to empty or to a
 * named value, and collections default to new lists, so an object bound without those keys is
 * still usable. Nullable properties keep "not set" apart from zero, false or an empty list.
 */
using System.Collections.Generic;

namespace DRADEREX.Eclipse.Configuration;

public class DemoDevice
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string TopicRoot { get; set; } = "";

    /// <summary>
    /// Null here means the list was not given at all, which is different from an empty list.
    /// </summary>
    public List<string>? ProcessVariablesToTrack { get; set; }

    public string? CountingMode { get; set; }

    public string? InputSource { get; set; }

    /// <summary>
    /// This nullable number and the flags below stay null when the setting is absent, so a reader
    /// can tell unset from 0 or false.
    /// </summary>
    public int? HaltDelayMinimumMinutes { get; set; }

    public bool? AllowQuickStart { get; set; }

    public bool? RequirePartId { get; set; }

    public bool? RequireJobReference { get; set; }

    public int? MaxPiecesAtATime { get; set; }
}

public class DemoPathfinder
{
    public string? Name { get; set; }
    public string SerialNumber { get; set; } = "";
}

public class DemoAndonSequence
{
    public string Name { get; set; } = "";
}

public class DemoWallboardDefinition
{
    public string Name { get; set; } = "";
    public string ContentType { get; set; } = "Andon";
    /// <summary>
    /// Null when the definition carries no device parameters.
    /// </summary>
    public DemoWallboardParams? DeviceParams { get; set; }
}

public class DemoPlaylistSlide
{
    public string DefinitionName { get; set; } = "";
    /// <summary>
    /// A slide that gives no duration gets 20 seconds.
    /// </summary>
    public int DurationSec { get; set; } = 20;
}

public class DemoWallboardParams
{
    public string? AndonSequenceId { get; set; }
    public int? MachineNumber { get; set; }
    public string? DeviceId { get; set; }
    public string? Message { get; set; }
    public string? ExternalUrl { get; set; }
    /// <summary>
    /// These non-null defaults (schedule shown, a 4-second cycle, the "dark" theme) apply whenever
    /// binding leaves them out, while the arrays and the filter values below stay null instead.
    /// </summary>
    public bool ShowSchedule { get; set; } = true;
    public int CycleSec { get; set; } = 4;
    public string Theme { get; set; } = "dark";

    public string[]? Machines { get; set; }
    public string[]? Devices { get; set; }
    public string[]? Metrics { get; set; }
    public string[]? Ranges { get; set; }

    public string? HourlyChartMetric { get; set; }
    public string? DeviceHourlyChartMetric { get; set; }

    public string? TruckFilter { get; set; }
    public int? TruckDaysBefore { get; set; }
    public int? TruckDaysAfter { get; set; }
}

public class DemoSegmentAlias
{
    public string AliasName { get; set; } = "";
    public string SegmentName { get; set; } = "Web";
    public string DefaultReference { get; set; } = "None";
    public string LegHeightColumn { get; set; } = "Default";
    public string? ShapeCode { get; set; }
}

public class DemoSegmentGeometry
{
    /// <summary>
    /// Both lists start empty rather than null, so callers can iterate them without a null check.
    /// </summary>
    public List<DemoSegmentDirectionRule> DirectionRules { get; set; } = new();
    public List<DemoSegmentCorrection> Corrections { get; set; } = new();
}

public class DemoSegmentDirectionRule
{
    public string ToolingCodePattern { get; set; } = "*";
    public string? FlangeDirectionPlus { get; set; }
    public string? FlangeDirectionMinus { get; set; }
    public decimal? WebCenterOffset { get; set; }
}

public class DemoSegmentCorrection
{
    /// <summary>
    /// Side and Direction are free strings defaulting to "FlangePlus" and "Down", so nothing here
    /// limits them to a fixed set. A null Gauge leaves the gauge unspecified.
    /// </summary>
    public string Side { get; set; } = "FlangePlus";

    public string Direction { get; set; } = "Down";

    public int? Gauge { get; set; }

    public decimal BendCorrection { get; set; }
}

public class DemoToolingProfile
{
    public string ToolingCode { get; set; } = "";

    /// <summary>
    /// Dimensions are decimals. LegHeight2 stays null when only one leg height is given.
    /// </summary>
    public decimal FinWidth { get; set; }
    public decimal LegHeight { get; set; }
    public decimal? LegHeight2 { get; set; }
}

public class DemoPunchPattern
{
    public string PatternName { get; set; } = "";
    public decimal DefaultLength { get; set; }
    /// <summary>
    /// IsPermanent is true unless the configuration sets it to false, and Punches starts as an
    /// empty list.
    /// </summary>
    public bool IsPermanent { get; set; } = true;
    public List<DemoPunch> Punches { get; set; } = new();
}

public class DemoPunch
{
    public string ShapeCode { get; set; } = "";
    public decimal XOffset { get; set; }
    public decimal YOffset { get; set; }
    /// <summary>
    /// XReference and YReference default to "LeadingEdge" and "None", and YSegment stays null
    /// unless it is given.
    /// </summary>
    public string XReference { get; set; } = "LeadingEdge";
    public string YReference { get; set; } = "None";
    public string? YSegment { get; set; }
}

public class DemoShapeAlias
{
    public string AliasName { get; set; } = "";
    public string ShapeName { get; set; } = "";
    public decimal XOffset { get; set; }
    public decimal YOffset { get; set; }
}

public class DemoShapeGeometryEntry
{
    public string ShapeCode { get; set; } = "";
    /// <summary>
    /// Kind and Direction are free strings defaulting to "Round" and "Positive".
    /// </summary>
    public string Kind { get; set; } = "Round";
    public string Direction { get; set; } = "Positive";
    public decimal XIn { get; set; }
    public decimal YIn { get; set; }
    public string? Description { get; set; }
}
