// Sign-in stand-in: the X-User-Id and X-Application-Id headers make the RequestUser.
using GALREVAN.Framework.ApiUtils.Authentication;
using GALREVAN.Framework.ApiUtils.Responses;
using Microsoft.AspNetCore.Mvc;

namespace GALREVAN.Framework.ApiUtils.Controllers;

public abstract class ApiControllerBase : ControllerBase
{
    protected ApiControllerBase(ILogger logger)
    {
    }

    /// <summary>
    /// Runs func with the caller taken from the headers and maps the outcome: 401 for missing or
    /// non-Guid headers, 404 for a null result, 400 with the message for any exception, else 200.
    /// </summary>
    protected async Task<IActionResult> ExecuteFunction<T>(Func<RequestUser, Guid?, Task<T>> func)
    {
        if (!Guid.TryParse(Request.Headers["X-User-Id"], out var userId) ||
            !Guid.TryParse(Request.Headers["X-Application-Id"], out var applicationId))
            return Unauthorized();

        try
        {
            // The second argument is always null here.
            var result = await func(new RequestUser { UserId = userId, ApplicationId = applicationId }, null);
            if (result == null) return NotFound();
            // A ResponsePagination already has Data and TotalCount, so it is returned unwrapped;
            // other results are wrapped in ResponseObject.
            if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(ResponsePagination<>))
                return Ok(result);
            return Ok(new ResponseObject<T> { Data = result });
        }
        catch (Exception exception)
        {
            return BadRequest(new ResponseObject<T> { Message = exception.Message });
        }
    }
}
