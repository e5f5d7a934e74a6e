/*
 * Keeps orders in memory, loaded once from orders.json, and serves listing, lookups and payment
 * writes over that one list. Each write first locates the order through FindAsync with the user,
 * throwing KeyNotFoundException when the order is absent or belongs to another customer. Writes
 * change the OrderGroup and OrderPayment objects in place, so later reads see them.
 */
using System.Linq.Dynamic.Core;
using GALREVAN.Framework.ApiUtils.Authentication;
using GALREVAN.Framework.ApiUtils.Responses;
using Newtonsoft.Json;

namespace GALREVAN.BaseOrderService.Business;

public interface IOrderService
{
    Task<ResponsePagination<OrderGroup>> GetAllAsync(Guid appId, BaseOrderQueryModel query);
    Task<OrderGroup?> FindAsync(Guid appId, Guid id, RequestUser? user = null);
    Task<OrderPayment?> FindOrderPaymentAsync(Guid appId, Guid paymentId, RequestUser user);
    Task<OrderPayment[]> SaveOrderPaymentsAsync(Guid appId, Guid orderId, Guid orderFormId,
        OrderPayment[] payments, RequestUser user);
    Task<OrderPayment[]> PatchUpdateOrderPaymentsByOrderAsync(Guid appId, Guid orderId,
        BaseOrderPaymentPatchUpdateModel[] models, RequestUser user);
}

public class OrderService : IOrderService
{
    private readonly List<OrderGroup> _orders;

    public OrderService()
    {
        // Read from the working directory at construction; the list lives as long as this
        // instance.
        _orders = JsonConvert.DeserializeObject<List<OrderGroup>>(File.ReadAllText("orders.json"))!;
    }

    public Task<ResponsePagination<OrderGroup>> GetAllAsync(Guid appId, BaseOrderQueryModel query)
    {
        // CustomerId is matched exactly even when null, so a query without it returns only orders
        // with no customer.
        var orders = _orders.Where(order => order.ApplicationId == appId && order.CustomerId == query.CustomerId
            && (query.Type == null || order.Type == query.Type)
            && (query.StatusObj == null || order.StatusObj == query.StatusObj)
            && (query.WorkflowStates.Count == 0 || query.WorkflowStates.Contains(order.WorkflowState)));
        // Sort is a Dynamic LINQ ordering string such as "id desc"; empty keeps file order.
        if (!string.IsNullOrEmpty(query.Sort)) orders = orders.AsQueryable().OrderBy(query.Sort);
        // Page 2 with size 1 skips 1 and takes 1; TotalCount counts every match regardless of
        // paging.
        return Task.FromResult(new ResponsePagination<OrderGroup>
        {
            Data = orders.Skip((query.CurrentPage - 1) * query.PageSize).Take(query.PageSize).ToList(),
            TotalCount = orders.Count()
        });
    }

    /// <summary>
    /// Without a user only application and id are checked; with one, CustomerId must equal
    /// UserId.ToString(), the lowercase hyphenated form.
    /// </summary>
    public Task<OrderGroup?> FindAsync(Guid appId, Guid id, RequestUser? user) =>
        Task.FromResult(_orders.FirstOrDefault(order => order.ApplicationId == appId && order.Id == id
            && (user == null || order.CustomerId == user.UserId.ToString())));

    public Task<OrderPayment?> FindOrderPaymentAsync(Guid appId, Guid paymentId, RequestUser user) =>
        Task.FromResult(_orders.Where(order => order.ApplicationId == appId && order.CustomerId == user.UserId.ToString())
            .SelectMany(order => order.Payments).FirstOrDefault(payment => payment.PaymentId == paymentId));

    public async Task<OrderPayment[]> SaveOrderPaymentsAsync(Guid appId, Guid orderId, Guid orderFormId,
        OrderPayment[] payments, RequestUser user)
    {
        var order = await FindAsync(appId, orderId, user) ?? throw new KeyNotFoundException("Order not found");
        foreach (var payment in payments)
        {
            (payment.OrderId, payment.OrderFormId) = (orderId, orderFormId);
            // Payments without an id get a new one here, so the returned array carries assigned
            // ids.
            if (payment.PaymentId == Guid.Empty) payment.PaymentId = Guid.NewGuid();
            // A stored payment with the same id is replaced whole, otherwise the payment is
            // appended; a repeated id in one call leaves the last copy.
            var index = order.Payments.FindIndex(stored => stored.PaymentId == payment.PaymentId);
            if (index < 0) order.Payments.Add(payment);
            else order.Payments[index] = payment;
        }

        return payments;
    }

    public async Task<OrderPayment[]> PatchUpdateOrderPaymentsByOrderAsync(Guid appId, Guid orderId,
        BaseOrderPaymentPatchUpdateModel[] models, RequestUser user)
    {
        var order = await FindAsync(appId, orderId, user) ?? throw new KeyNotFoundException("Order not found");
        // ToArray applies every model now; if a payment is missing the exception stops the rest
        // while earlier payments stay changed.
        return models.Select(model =>
        {
            var payment = order.Payments.FirstOrDefault(stored => stored.PaymentId == model.PaymentId)
                          ?? throw new KeyNotFoundException("Payment not found");
            foreach (var field in typeof(BaseOrderPaymentPatchUpdateModel).GetProperties())
                if (field.GetValue(model) is { } value) typeof(OrderPayment).GetProperty(field.Name)?.SetValue(payment, value);
            if (model.StatusObj.HasValue) payment.StatusEnumObj = model.StatusObj.Value;
            return payment;
        }).ToArray();
    }
}
