/*
 * Redaction kinds for evidence; None, the first member, is the zero default.
 */
namespace Draretix.SecurityAnalysis;

public enum EvidenceRedaction
{
    None,
    CookieValue,
    Secret
}
