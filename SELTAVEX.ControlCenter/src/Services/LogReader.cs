/*
 * Returns the newest entries from the three most recently written launcher logs. It reads at most
 * the last mebibyte of each file and keeps at most 500 entries of up to 8192 message characters.
 * Files are read oldest first and entries are queued in read order, so the bounded queue discards
 * the oldest and the result runs from older to newer.
 */
using System.IO;
using System.Text.RegularExpressions;
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Tolerant reader for the launcher's Serilog text output (<c>launcher*.log</c>):
/// lines like <c>2026-06-24 09:30:12.345 [INF] message</c>; lines not starting with a timestamp (stack traces)
/// are continuation lines of the previous entry, merged into its message.</summary>
public sealed class LogReader : ILogReader
{
    private const int MaxFiles = 3;
    private const int MaxBytesPerFile = 1024 * 1024;
    private const int MaxEntries = 500;
    private const int MaxMessageLength = 8192;
    /// <summary>
    /// Group 1 is the timestamp, group 2 the three-character level and group 3 the message, which
    /// may be empty.
    /// </summary>
    private static readonly Regex LineStart =
        new(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) \[(\w{3})\]\s*(.*)$", RegexOptions.Compiled);
    private readonly string _logDir;

    public LogReader(string? logDir = null)
    {
        _logDir = logDir
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BreakoutHunter", "Logs");
    }

    public IReadOnlyList<LogEntry> Read()
    {
        if (!Directory.Exists(_logDir))
            return Array.Empty<LogEntry>();

        var selected = new Queue<LogEntry>(MaxEntries);
        // OrderBy followed by TakeLast keeps the three latest-written files and visits them oldest
        // first.
        foreach (var file in Directory.EnumerateFiles(_logDir, "launcher*.log")
            .Select(path => new FileInfo(path))
            .OrderBy(file => file.LastWriteTimeUtc)
            .TakeLast(MaxFiles))
        {
            LogEntry? current = null;
            try
            {
                // FileShare.ReadWrite lets the file open while the logger still holds it for
                // writing.
                using var stream = new FileStream(file.FullName, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite);
                // A larger file is read from 1 MiB before its end. The line at that point is
                // probably cut, so it is read and thrown away whenever Position is not 0.
                if (stream.Length > MaxBytesPerFile)
                    stream.Seek(-MaxBytesPerFile, SeekOrigin.End);
                using var reader = new StreamReader(stream);
                if (stream.Position > 0)
                    reader.ReadLine();
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    if (line.Length == 0)
                        continue;
                    var match = LineStart.Match(line.TrimEnd('\r'));
                    if (match.Success)
                    {
                        if (current is not null)
                            AddBounded(selected, current);
                        // An unparseable timestamp clears current, so the lines that follow are
                        // dropped rather than appended to the entry before it.
                        if (!DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd HH:mm:ss.fff",
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out var timestamp))
                        {
                            current = null;
                            continue;
                        }
                        current = new LogEntry(timestamp, match.Groups[2].Value,
                            Truncate(match.Groups[3].Value));
                    }
                    else if (current is not null && current.Message.Length < MaxMessageLength)
                    {
                        // Joined with a newline and truncated: 8000 characters plus a
                        // 500-character line give 8501, cut to 8192 plus the marker. After that
                        // the length check stops further appends. Lines before a file's first
                        // entry are dropped because current is null.
                        current = current with { Message = Truncate(current.Message + "\n" + line) };
                    }
                }
            }
            catch (IOException) { continue; }
            // Flushes the file's last entry. After an IOException the catch skips this, so that
            // pending entry is lost while entries already queued from the file stay.
            if (current is not null)
                AddBounded(selected, current);
        }
        return selected.ToArray();
    }

    /// <summary>
    /// Once 500 entries are held, each new one evicts the oldest, across all files.
    /// </summary>
    private static void AddBounded(Queue<LogEntry> entries, LogEntry entry)
    {
        if (entries.Count == MaxEntries)
            entries.Dequeue();
        entries.Enqueue(entry);
    }

    private static string Truncate(string value)
        => value.Length <= MaxMessageLength ? value : value[..MaxMessageLength] + "\n[entry truncated]";
}
