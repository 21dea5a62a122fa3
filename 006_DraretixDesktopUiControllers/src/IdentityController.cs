/*
 * Serves the api/identity endpoints that read the current identity, create a connect link, log
 * out, request or delete a license, and replace the account certificate. Each action hands its
 * work to IdentityManager or AccountCertificateManager. The mutating actions return true once that
 * call returns, so failures reach the caller only as exceptions.
 */
using Draretix.Desktop.Services.Auth;
using Microsoft.AspNetCore.Mvc;

namespace Draretix.Desktop.Ui.Controllers;

[Route("api/[controller]")]
[ApiController]
public class IdentityController
{
    private readonly IdentityManager _identityManager;

    public IdentityController(IdentityManager identityManager)
    {
        _identityManager = identityManager;
    }

    [HttpGet]
    public ActionResult<Identity?> Get()
    {
        return _identityManager.Current;
    }

    [HttpGet("key")]
    public ActionResult<UrlResult> GetNewConnectLink(
        [FromServices] EphemeralKeyBuilderService keyBuilderService)
    {
        // The key is URL-encoded so that characters such as '+' or '/' survive unchanged inside
        // the ek query parameter.
        var key = System.Web.HttpUtility.UrlEncode(_identityManager.CreateAndSubmitNewKey(keyBuilderService));

        var requestResult = new UrlResult($"https://account.example/device/connect/?ek={key}");
        return requestResult;
    }

    [HttpPost("logout")]
    public ActionResult<bool> Logout()
    {
        _identityManager.Logout();

        return true;
    }

    [HttpPost("license")]
    public async Task<ActionResult<bool>> RequestLicense()
    {
        await _identityManager.RequestValidLicense();

        return true;
    }

    [HttpPost("validate")]
    public ActionResult<bool> ValidateCertificate(
        CertificateValidateRequest validateRequest,
        [FromServices] AccountCertificateManager certificateManager)
    {
        certificateManager.UpdateCertificate(validateRequest.PemContent);

        return true;
    }

    [HttpDelete("license")]
    public ActionResult<bool> DeleteLicense()
    {
        _identityManager.DeleteLicense();

        return true;
    }
}

public record UrlResult(string Url);

/// <summary>
/// The Required attribute lets ApiController model validation answer 400 when PemContent is
/// missing, before UpdateCertificate runs.
/// </summary>
public record CertificateValidateRequest([System.ComponentModel.DataAnnotations.Required] string PemContent);
