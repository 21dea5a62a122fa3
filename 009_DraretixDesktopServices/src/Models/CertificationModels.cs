/*
 * Holds the output of certificate validation: an optional subject name and a list of errors, where
 * each error is a message fixed at construction.
 */
using System.Collections.Generic;

namespace Draretix.Desktop.Services.Models
{
    public class CertificateValidationResult
    {
        public string? SubjectName { get; set; }

        public List<ValidationError> Errors { get; set; } = null!;
    }

    public class ValidationError
    {
        public ValidationError(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
