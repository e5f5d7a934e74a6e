/*
 * Order and payment data shapes shared by the order and payment services. OrderGroup holds its
 * payments in a list that OrderService edits in place. OrderPaymentFields is the common set copied
 * by name from a patch model onto a stored OrderPayment; the patch model widens the remaining
 * fields to nullables so unset ones can be skipped. BaseOrderQueryModel carries list filters and
 * paging.
 */
using GALREVAN.BaseService.Entities.Enums;

namespace GALREVAN.BaseOrderService.Business;

public class OrderGroup
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public string? CustomerId { get; set; }
    public string? Type { get; set; }
    public OrderStatusEnum StatusObj { get; set; }
    public string WorkflowState { get; set; } = "";
    public List<OrderPayment> Payments { get; set; } = [];

    /// <summary>
    /// Returns the first stored payment, or a fresh one tied to this order that is not added to
    /// Payments, so the caller must save it to keep it.
    /// </summary>
    public OrderPayment GetOrCreateFirstPayment() => Payments.FirstOrDefault() ?? new OrderPayment { OrderId = Id };
}

public class OrderPaymentFields
{
    public Guid PaymentId { get; set; }
    public string? CustomerId { get; set; }
    public string? Description { get; set; }
    public string? BillingAddressId { get; set; }
    public string? PaymentMethodName { get; set; }
    public string? CustomerName { get; set; }
    public string? ValidationCode { get; set; }
    public string? AuthorizationCode { get; set; }
    public string? TransactionType { get; set; }
    public string? ProviderTransactionId { get; set; }
    public string? TransactionId { get; set; }
    public string? MetaContentType { get; set; }
    public List<object>? MetadataContentObjs { get; set; }
}

public class OrderPayment : OrderPaymentFields
{
    public Guid OrderId { get; set; }
    public Guid OrderFormId { get; set; }
    public string? SubmittedUserId { get; set; }
    public Guid PaymentMethodId { get; set; }
    public int PaymentType { get; set; }
    public PaymentStatusEnum StatusEnumObj { get; set; }
}

public class BaseOrderQueryModel
{
    public string? Type { get; set; }
    public string? Sort { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// CurrentPage counts from 1: page 2 with PageSize 1 skips one order.
    /// </summary>
    public int CurrentPage { get; set; }
    public Guid ApplicationId { get; set; }
    public List<string> WorkflowStates { get; set; } = [];
    public string? CustomerId { get; set; }
    public OrderStatusEnum? StatusObj { get; set; }
}

public class BaseOrderPaymentPatchUpdateModel : OrderPaymentFields
{
    public Guid? PaymentMethodId { get; set; }
    public int? PaymentType { get; set; }
    /// <summary>
    /// Named StatusObj rather than StatusEnumObj, so copying by property name skips it and the
    /// patch code maps it explicitly.
    /// </summary>
    public PaymentStatusEnum? StatusObj { get; set; }
}

public class OrderPaymentProcessModel
{
    public Guid? PaymentMethodId { get; set; }
    public string? PaymentMethodName { get; set; }
}
