/*
 * Carries the caller's user and application ids for ownership checks.
 */
namespace GALREVAN.Framework.ApiUtils.Authentication;

public class RequestUser
{
    public Guid UserId { get; set; }
    public Guid ApplicationId { get; set; }
}
