/*
 * One timestamped log line, whose level is free text rather than an enum.
 */
namespace SELTAVEX.ControlCenter.Models;

public sealed record LogEntry(
    DateTime Timestamp,
    string Level,
    string Message);
