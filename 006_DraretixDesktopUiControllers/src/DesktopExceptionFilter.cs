using Draretix.Desktop.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Draretix.Desktop.Ui;

/// <summary>
/// Answers a DesktopException thrown by an action with 400 and its message (DesktopErrorMessage).
/// </summary>
public class DesktopExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        if (context.Exception is not DesktopException desktopException)
            return;

        context.Result = new BadRequestObjectResult(desktopException.DesktopMessage);
        context.ExceptionHandled = true;
    }
}
