using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TorriVel.Imager.Core;

// Reads the writer helper's records, one JSON object a line, and judges how the helper ended.
public sealed class WriterProtocol(long expectedSize) {
    private bool verified, done, cancelled;
    private string? error;

    public TransferProgress? Accept(string line) {
        string? stage, code; long completed = 0, total = 0;
        try {
            var record = (JObject)JsonData.Parse(line, 8192);
            stage = (string?)record["stage"]; code = (string?)record["error"];
            if (record["total"] is not null) { completed = (long)record["completed"]!; total = (long)record["total"]!; }
        } catch (Exception malformed) { throw new IOException("The writer sent a malformed record.", malformed); }
        if (code is not null) {
            if (!Regex.IsMatch(code, "^[a-z0-9_]{1,64}$")) throw new IOException("The writer sent an invalid error code.");
            error = code; return null;
        }
        switch (stage) {
            case "done": done = verified; return null;
            case "cancelled": cancelled = true; return null;
            case "preparing": case "extracting": case "writing": case "verifying": break;
            default: throw new IOException("The writer sent an unknown stage.");
        }
        if (completed < 0 || completed > total || (stage is "writing" or "verifying" && total != expectedSize)) throw new IOException("The writer's progress is out of range.");
        if (stage == "verifying" && completed == expectedSize) verified = true;
        return new TransferProgress { Stage = stage, Completed = completed, Total = total };
    }

    public void CheckExit(int exitCode) {
        if (cancelled) throw new OperationCanceledException("Writing was cancelled.");
        if (error is not null) throw new ImageOperationException(error, "The writer failed: " + error);
        if (exitCode != 0 || !done) throw new ImageOperationException("write_failed", "The writer ended before read-back verification passed.");
    }
}
