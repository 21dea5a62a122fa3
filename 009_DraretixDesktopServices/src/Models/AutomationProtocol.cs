/*
 * Plain data types for automation: a request with optional fields and a TimeoutMs that is 5000
 * unless set, a command pairing an id and a kind with that request, and a result carrying an id, a
 * success flag, optional error and message text, and an optional snapshot.
 */
namespace Draretix.Desktop.Services.Models
{
    public class AutomationRequest
    {
        public string? Auto { get; set; }

        public string? Selector { get; set; }

        public int TimeoutMs { get; set; } = 5000;

        public string? Text { get; set; }

        public string? Value { get; set; }

        public int Index { get; set; }

        public string? State { get; set; }
    }

    public class AutomationCommand
    {
        public AutomationCommand(string id, string kind, AutomationRequest request)
        {
            Id = id;
            Kind = kind;
            Request = request;
        }

        public string Id { get; set; }

        public string Kind { get; set; }

        public AutomationRequest Request { get; set; }
    }

    public class AutomationResult
    {
        public string Id { get; set; } = string.Empty;

        public bool Success { get; set; }

        public string? Error { get; set; }

        public string? Message { get; set; }

        public SnapshotResult? Snapshot { get; set; }
    }
}
