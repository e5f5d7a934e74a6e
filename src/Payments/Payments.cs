/*
 * Drives a payment through the gateway round trip, storing each step through IOrderService.
 * ProcessPayment gives the payment a new transaction id, stores it as Processing and returns a
 * gateway URL carrying a callback URL. ProcessCallbackPayment asks PaymentGateway whether that
 * transaction was paid, stores Paid or Failed, and returns a return URL.
 */
using GALREVAN.BaseOrderService.Business;
using GALREVAN.BaseService.Entities.Enums;
using GALREVAN.Framework.ApiUtils.Authentication;
using PaymentProvider;

namespace GALREVAN.PaymentService.Business;

public interface IPaymentService
{
    Task<OrderPayment> SaveAsync(Guid appId, OrderPayment payment, Guid userId);
}

public class PaymentService : IPaymentService
{
    private readonly IOrderService _orderService;

    public PaymentService(IOrderService orderService)
    {
        _orderService = orderService;
    }

    public async Task<OrderPayment> SaveAsync(Guid appId, OrderPayment payment, Guid userId)
    {
        var user = new RequestUser { UserId = userId, ApplicationId = appId };
        // The order must belong to userId or SaveOrderPaymentsAsync throws; the returned element
        // is the same object passed in.
        return (await _orderService.SaveOrderPaymentsAsync(appId, payment.OrderId, payment.OrderFormId, [payment], user)).First();
    }
}

public interface IPaymentProcessor
{
    Task<PaymentProcessingResult> ProcessPayment(OrderGroup order, OrderPayment payment);
    Task<PaymentProcessingResult> ProcessCallbackPayment(OrderGroup order, OrderPayment payment);
}

public class PaymentProcessingResult
{
    public OrderPayment? Payment { get; set; }
    public string? RedirectUrl { get; set; }
}

public class PaymentProcessor : IPaymentProcessor
{
    private readonly IPaymentService _paymentService;
    private readonly IConfiguration _settings;

    public PaymentProcessor(IPaymentService paymentService, IConfiguration configuration)
    {
        _paymentService = paymentService;
        // CallbackBaseUrl, GatewayUrl and ReturnUrl come from this section; a missing key becomes
        // an empty string in the URLs.
        _settings = configuration.GetSection("Payment");
    }

    public async Task<PaymentProcessingResult> ProcessPayment(OrderGroup order, OrderPayment payment)
    {
        payment.TransactionId = Guid.NewGuid().ToString();
        var saved = await SaveAsync(order, payment, PaymentStatusEnum.Processing);
        // Uses saved.PaymentId, which the save assigns when the payment had none.
        var callbackUrl = $"{_settings["CallbackBaseUrl"]}/v1/orders/by-user/{order.Id}/process-callback/{saved.PaymentId}/{order.ApplicationId}";
        // The callback URL is escaped because it travels inside the gateway's query string.
        var gatewayUrl = $"{_settings["GatewayUrl"]}?transactionId={saved.TransactionId}&callbackUrl={Uri.EscapeDataString(callbackUrl)}";
        return new PaymentProcessingResult { Payment = saved, RedirectUrl = gatewayUrl };
    }

    public async Task<PaymentProcessingResult> ProcessCallbackPayment(OrderGroup order, OrderPayment payment)
    {
        // An unknown or null transaction id counts as unpaid and is stored as Failed.
        var paid = PaymentGateway.IsPaid(payment.TransactionId);
        var saved = await SaveAsync(order, payment, paid ? PaymentStatusEnum.Paid : PaymentStatusEnum.Failed);
        // status is the enum name, such as status=Paid.
        var returnUrl = $"{_settings["ReturnUrl"]}?orderId={order.Id}&status={saved.StatusEnumObj}";
        return new PaymentProcessingResult { Payment = saved, RedirectUrl = returnUrl };
    }

    private async Task<OrderPayment> SaveAsync(OrderGroup order, OrderPayment payment, PaymentStatusEnum status)
    {
        payment.StatusEnumObj = status;
        // SubmittedUserId must be the Guid string of the order's customer; Guid.Parse throws on
        // null or malformed text.
        return await _paymentService.SaveAsync(order.ApplicationId, payment, Guid.Parse(payment.SubmittedUserId!));
    }
}
