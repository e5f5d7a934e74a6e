/*
 * Exposes HTTP endpoints under orders/by-user for listing and reading the caller's orders and for
 * creating, updating, patching and processing payments on them. Every action except the callback
 * hands a lambda to the inherited ExecuteFunction, which supplies the request user and an optional
 * application id. Each lambda falls back to the user's ApplicationId when no id is given, then
 * delegates to the order service, payment service or payment processor. The order-level patch and
 * the process action first load the order and take the payment from GetOrCreateFirstPayment, copy
 * supplied fields onto it, and only then save or process it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.BaseOrderService.Business;
using GALREVAN.BaseService.Entities.Enums;
using GALREVAN.Framework.ApiUtils.Authentication;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.PaymentService.Business;

namespace GALREVAN.BaseOrder.Apis;

[ApiVersion("1.0")]
[Route("v{api-version:apiVersion}/orders/by-user")]
[ApiController]
public class UserOrdersController : ApiControllerBase
{
    #region Services

    private readonly IOrderService _orderService;
    private readonly IPaymentProcessor _paymentProcessor;
    private readonly IPaymentService _paymentService;

    #endregion Services

    /// <summary>
    /// Keeps the three services for the actions below; the logger goes to the base constructor.
    /// </summary>
    public UserOrdersController(IOrderService orderService, IPaymentProcessor paymentProcessor,
        IPaymentService paymentService,
        ILogger<UserOrdersController> logger) : base(logger)
    {
        _orderService = orderService;
        _paymentProcessor = paymentProcessor;
        _paymentService = paymentService;
    }

    /// <summary>
    /// Builds the order query from the JSON filter, then overwrites its fields with the separate
    /// query parameters, so those always win. For example, filter {"Type":"x"} with type=y ends
    /// with Type y, and omitting type sets Type to null rather than keeping x. The default filter
    /// "{ }" yields a model with default values.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(ResponsePagination<OrderGroup>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAllAsync(
        [FromQuery] string? type,
        [FromQuery] Guid? parentAppId,
        [FromQuery] OrderStatusEnum? statusObj,
        [FromQuery] List<string> workflowState,
        [FromQuery] bool getFullOrderInfo,
        [FromQuery] int page = 1,
        [FromQuery] int size = 20,
        [FromQuery] string sort = "",
        [FromQuery] string filter = "{ }")
    {
        var rs = await ExecuteFunction(async (RequestUser user, Guid? appId) =>
        {
            // Application id precedence is parentAppId, then the id from ExecuteFunction, then the
            // user's ApplicationId. For example, with parentAppId set, both of the others are
            // ignored.
            var realAppId = appId ?? user.ApplicationId;

            if (parentAppId.HasValue)
                realAppId = parentAppId.Value;

            var queryModel = JsonConvert.DeserializeObject<BaseOrderQueryModel>(filter);
            queryModel.Type = type;
            queryModel.Sort = sort;
            queryModel.PageSize = size;
            queryModel.CurrentPage = page;
            queryModel.ApplicationId = realAppId;
            queryModel.WorkflowStates = workflowState;
            // CustomerId is always taken from the caller, so any CustomerId sent in the filter is
            // replaced.
            queryModel.CustomerId = user.UserId.ToString();
            // Unlike the fields above, StatusObj is only overwritten when the query supplies it,
            // so a status given inside the filter survives when statusObj is absent.
            if (statusObj.HasValue) queryModel.StatusObj = statusObj;

            return await _orderService.GetAllAsync(realAppId, queryModel);
        });

        return rs;
    }

    /// <summary>
    /// Loads one order by id, passing the actor to FindAsync together with the resolved application
    /// id.
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(ResponseObject<OrderGroup>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetUserOrderById(Guid id)
    {
        var rs = await ExecuteFunction(async (actor, appId) =>
        {
            var realAppId = appId ?? actor.ApplicationId;
            return await _orderService.FindAsync(realAppId, id, actor);
        });
        return rs;
    }

    /// <summary>
    /// Loads a single payment by its own id through FindOrderPaymentAsync; no order id is needed in
    /// the route.
    /// </summary>
    [HttpGet("payments/{id}")]
    [ProducesResponseType(typeof(ResponseObject<OrderPayment>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetUserPaymentById(Guid id)
    {
        var rs = await ExecuteFunction(async (actor, appId) =>
        {
            var realAppId = appId ?? actor.ApplicationId;
            return await _orderService.FindOrderPaymentAsync(realAppId, id, actor);
        });
        return rs;
    }

    /// <summary>
    /// Wraps the body in a one-element array because SaveOrderPaymentsAsync takes a collection. It
    /// returns the first saved payment, or null if none come back. The body is passed as sent, with
    /// no PaymentId or CustomerId set here.
    /// </summary>
    [HttpPost("{orderId}/orderforms/{orderFormId}/payments")]
    [ProducesResponseType(typeof(ResponseObject<OrderPayment>), StatusCodes.Status200OK)]
    public async Task<IActionResult> CreateUserPayment(
        [FromRoute] Guid orderId,
        [FromRoute] Guid orderFormId,
        [FromBody] OrderPayment model)
    {
        var rs = await ExecuteFunction(async (user, appId) =>
        {
            var realAppId = appId ?? user.ApplicationId;
            var payments = await _orderService.SaveOrderPaymentsAsync(realAppId, orderId, orderFormId, new[] { model },
                user);
            return payments.FirstOrDefault();
        });
        return rs;
    }

    [HttpPut("{orderId}/orderforms/{orderFormId}/payments/{id}")]
    [ProducesResponseType(typeof(ResponseObject<OrderPayment>), StatusCodes.Status200OK)]
    public async Task<IActionResult> UpdateOrderPayment(
        [FromRoute] Guid orderId,
        [FromRoute] Guid orderFormId,
        [FromRoute] Guid id,
        [FromBody] OrderPayment model)
    {
        var rs = await ExecuteFunction(async (user, appId) =>
        {
            var realAppId = appId ?? user.ApplicationId;
            // The route id and the caller's id replace any PaymentId or CustomerId sent in the
            // body, so the save always targets this payment for this user.
            model.PaymentId = id;
            model.CustomerId = user.UserId.ToString();
            var payments = await _orderService.SaveOrderPaymentsAsync(realAppId, orderId, orderFormId, new[] { model },
                user);

            return payments.FirstOrDefault();
        });
        return rs;
    }

    /// <summary>
    /// Patches the payment named in the route through the order service. The route id and caller id
    /// overwrite the model's PaymentId and CustomerId before the call.
    /// </summary>
    [HttpPatch("{orderId}/payments/{id}")]
    [ProducesResponseType(typeof(ResponseObject<OrderPayment>), StatusCodes.Status200OK)]
    public async Task<IActionResult> PatchUpdateOrderPaymentByOrder(
        Guid orderId, Guid id,
        [FromBody] BaseOrderPaymentPatchUpdateModel model)
    {
        var rs = await ExecuteFunction(async (actor, applicationId) =>
        {
            var realAppId = applicationId ?? actor.ApplicationId;
            model.PaymentId = id;
            model.CustomerId = actor.UserId.ToString();
            return await _orderService.PatchUpdateOrderPaymentsByOrderAsync(realAppId, orderId, new[] { model },
                actor);
        });

        return rs;
    }

    [HttpPatch("{orderId}/payments")]
    [ProducesResponseType(typeof(ResponseObject<OrderPayment>), StatusCodes.Status200OK)]
    public async Task<IActionResult> PatchUpdateOrderPayment(Guid orderId,
        [FromBody] BaseOrderPaymentPatchUpdateModel model)
    {
        var rs = await ExecuteFunction(async (actor, applicationId) =>
        {
            var realAppId = applicationId ?? actor.ApplicationId;
            var paymentOrder = await _orderService.FindAsync(realAppId, orderId, actor);
            // The route carries no payment id, so only the payment returned by
            // GetOrCreateFirstPayment is changed.
            var payment = paymentOrder.GetOrCreateFirstPayment();

            // Each field is copied only when supplied. Strings are skipped when null or empty,
            // nullable values when they have no value, and the meta fields when null. So sending
            // Description "" leaves the stored description unchanged; a patch cannot blank a
            // string.
            if (!string.IsNullOrEmpty(model.Description)) payment.Description = model.Description;

            if (!string.IsNullOrEmpty(model.BillingAddressId)) payment.BillingAddressId = model.BillingAddressId;

            if (model.PaymentMethodId.HasValue) payment.PaymentMethodId = model.PaymentMethodId.Value;

            if (!string.IsNullOrEmpty(model.PaymentMethodName)) payment.PaymentMethodName = model.PaymentMethodName;

            if (!string.IsNullOrEmpty(model.CustomerName)) payment.CustomerName = model.CustomerName;

            if (!string.IsNullOrEmpty(model.ValidationCode)) payment.ValidationCode = model.ValidationCode;

            if (!string.IsNullOrEmpty(model.AuthorizationCode)) payment.AuthorizationCode = model.AuthorizationCode;

            if (!string.IsNullOrEmpty(model.TransactionType)) payment.TransactionType = model.TransactionType;

            if (!string.IsNullOrEmpty(model.ProviderTransactionId))
                payment.ProviderTransactionId = model.ProviderTransactionId;

            if (!string.IsNullOrEmpty(model.TransactionId)) payment.TransactionId = model.TransactionId;

            if (model.PaymentType.HasValue) payment.PaymentType = model.PaymentType.Value;

            if (model.StatusObj.HasValue) payment.StatusEnumObj = model.StatusObj.Value;

            if (model.MetaContentType != null) payment.MetaContentType = model.MetaContentType;

            if (model.MetadataContentObjs != null) payment.MetadataContentObjs = model.MetadataContentObjs;

            // Saves through the payment service with the caller's user id, not through the order
            // service used for the lookup.
            return await _paymentService.SaveAsync(realAppId, payment, actor.UserId);
        });

        return rs;
    }

    /// <summary>
    /// Applies the optional payment method id and name to the order's first payment and records the
    /// caller as SubmittedUserId. It then passes the order and payment to the processor; the
    /// payment is not saved separately here.
    /// </summary>
    [HttpPut("{orderId:guid}/process-payment")]
    [ProducesResponseType(typeof(ResponseObject<PaymentProcessingResult>), StatusCodes.Status200OK)]
    public async Task<IActionResult> ProcessPayment(Guid orderId, [FromBody] OrderPaymentProcessModel model)
    {
        var rs = await ExecuteFunction(async (actor, applicationId) =>
        {
            var realAppId = applicationId ?? actor.ApplicationId;
            var paymentOrder = await _orderService.FindAsync(realAppId, orderId, actor);
            var payment = paymentOrder.GetOrCreateFirstPayment();

            if (model.PaymentMethodId.HasValue) payment.PaymentMethodId = model.PaymentMethodId.Value;

            if (!string.IsNullOrEmpty(model.PaymentMethodName)) payment.PaymentMethodName = model.PaymentMethodName;

            payment.SubmittedUserId = actor.UserId.ToString();

            return await _paymentProcessor.ProcessPayment(paymentOrder, payment);
        });

        return rs;
    }

    /// <summary>
    /// Runs without ExecuteFunction: the application id comes from the route, and FindAsync is
    /// called without an actor. The paymentId route value is not used; the processor gets the
    /// order's first payment.
    /// </summary>
    [HttpGet("{orderId:guid}/process-callback/{paymentId:guid}/{appId:guid}")]
    [ProducesResponseType(typeof(ResponseObject<PaymentProcessingResult>), StatusCodes.Status200OK)]
    public async Task<IActionResult> ProcessCallbackPayment(Guid orderId, Guid paymentId, Guid appId)
    {
        var paymentOrder = await _orderService.FindAsync(appId, orderId);
        var payment = paymentOrder.GetOrCreateFirstPayment();

        var rs = await _paymentProcessor.ProcessCallbackPayment(paymentOrder, payment);

        // When the processor returns a non-empty RedirectUrl the client is redirected there;
        // otherwise the response is 200 with a null body.
        if (!string.IsNullOrEmpty(rs.RedirectUrl)) return Redirect(rs.RedirectUrl);

        return Ok(null);
    }
}
