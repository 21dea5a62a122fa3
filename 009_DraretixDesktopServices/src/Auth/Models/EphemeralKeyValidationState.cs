/*
 * States a check of an ephemeral key can report.
 */
namespace Draretix.Desktop.Services.Auth.Models
{
    public enum EphemeralKeyValidationState
    {
        Waiting,
        
        Expired,
        
        Aborted,
        
        Success
    }
}
