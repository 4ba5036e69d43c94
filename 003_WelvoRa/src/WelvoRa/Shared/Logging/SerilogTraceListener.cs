using System.Diagnostics;
using Serilog;
using Serilog.Events;

namespace WelvoRa.Shared.Logging;

/// <summary>
/// A <see cref="TraceListener"/> that routes records written through
/// <see cref="System.Diagnostics.Trace"/> / <see cref="System.Diagnostics.TraceSource"/> into the
/// global Serilog logger that <see cref="SerilogSetup.Configure"/> assigned to <c>Log.Logger</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Level mapping.</b>
/// <list type="bullet">
///   <item><c>Critical</c> → Serilog <c>Fatal</c>.</item>
///   <item><c>Error</c> → Serilog <c>Error</c>.</item>
///   <item><c>Warning</c> → Serilog <c>Warning</c>.</item>
///   <item><c>Information</c> → Serilog <c>Information</c>.</item>
///   <item><c>Verbose</c> and all other event types → Serilog <c>Debug</c>.</item>
///   <item>Plain <see cref="Write(string?)"/> → <c>Debug</c>; <see cref="WriteLine(string?)"/> →
///   <c>Warning</c>.</item>
/// </list>
/// Every message is tagged with the originating <c>source</c> so a log line still says where it
/// came from.
/// </para>
/// <para>
/// <b>Thread safety.</b> Emits only via the thread-safe global Serilog logger; this class holds
/// no mutable state of its own.
/// </para>
/// </remarks>
public sealed class SerilogTraceListener : TraceListener
{
    /// <summary>The listener's <see cref="TraceListener.Name"/> is used as the source for
    /// <c>Write</c>/<c>WriteLine</c> calls, which carry no <c>source</c> of their own.</summary>
    public SerilogTraceListener(string name) : base(name) { }

    /// <summary>
    /// Non-<c>TraceEvent</c> <c>Trace.Write(message)</c>. No event-type information is
    /// available, so this logs at <b>Debug</b>.
    /// </summary>
    public override void Write(string? message)
    {
        // Blank writes are dropped, so padding or separator calls add no empty entries.
        if (string.IsNullOrWhiteSpace(message)) return;
        Log.Debug("[trace:{Source}] {Message}", Name, message);
    }

    /// <summary>
    /// Plain WriteLine is logged at Warning, above Write, so it shows at default thresholds.
    /// </summary>
    public override void WriteLine(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // Name, not a trace source, is what tags these entries.
        Log.Warning("[trace:{Source}] {Message}", Name, message);
    }

    /// <summary>
    /// The message-form event overload; the formatted overload routes here after formatting.
    /// </summary>
    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
    {
        // Anything unmapped, such as Start, Stop or Transfer, falls to Debug, matching Verbose.
        var level = eventType switch
        {
            TraceEventType.Critical => LogEventLevel.Fatal,
            TraceEventType.Error => LogEventLevel.Error,
            TraceEventType.Warning => LogEventLevel.Warning,
            TraceEventType.Information => LogEventLevel.Information,
            TraceEventType.Verbose => LogEventLevel.Debug,
            _ => LogEventLevel.Debug
        };
        // A null message becomes empty so the template still renders. The event id keeps
        // correlation with the TraceSource.
        Log.Write(level, "[trace:{Source}/{EventType}#{EventId}] {Message}", source, eventType, id, message ?? string.Empty);
    }

    /// <summary>
    /// The <c>format</c>/<c>args</c> overload — formats the message, then forwards to
    /// <see cref="TraceEvent(TraceEventCache, string, TraceEventType, int, string?)"/>.
    /// </summary>
    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args)
    {
        // Only format when both format and args are given; otherwise pass `format` straight
        // through (or an empty string).
        var formatted = format is not null && args is not null
            ? string.Format(format, args)
            : format ?? string.Empty;
        // Routes to the message overload, so levels and tags match in both paths. A string.Format
        // error from a bad format string propagates to the caller.
        TraceEvent(eventCache, source, eventType, id, formatted);
    }
}
