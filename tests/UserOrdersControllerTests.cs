/*
 * Exercises the order endpoints end to end through an in-process server, relying on the seed data
 * in orders.json. xUnit creates a class instance per test, so each test gets its own host and
 * freshly loaded orders. Default headers identify one user and application. Send issues any method
 * with a JSON body, checks the status and returns ResponseObject.Data.
 */
using System.Net.Http.Json;
using GALREVAN.BaseOrderService.Business;
using GALREVAN.BaseService.Entities.Enums;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.PaymentService.Business;
using Microsoft.AspNetCore.Mvc.Testing;
using PaymentProvider;
using Xunit;

namespace BaseOrder.Tests;

public class UserOrdersControllerTests
{
    private const string App = "10000000-0000-0000-0000-000000000000";
    private const string Orders = "/v1/orders/by-user/";
    private const string Order1 = Orders + "30000000-0000-0000-0000-000000000001";
    private const string Order2 = Orders + "30000000-0000-0000-0000-000000000002";
    private const string Payment1 = "40000000-0000-0000-0000-000000000001";
    private const string Form = "/orderforms/50000000-0000-0000-0000-000000000001/payments";
    /// <summary>
    /// Redirects are not followed so the callback's Location header can be read.
    /// </summary>
    private readonly HttpClient _client = new WebApplicationFactory<Program>().CreateClient(new() { AllowAutoRedirect = false });

    public UserOrdersControllerTests()
    {
        _client.DefaultRequestHeaders.Add("X-User-Id", "20000000-0000-0000-0000-000000000001");
        _client.DefaultRequestHeaders.Add("X-Application-Id", App);
    }

    private async Task<T> Send<T>(string method, string url, object? body = null, int status = 200)
    {
        var response = await _client.SendAsync(new(new(method), url) { Content = JsonContent.Create(body ?? new { }) });
        Assert.Equal(status, (int)response.StatusCode);
        // The status is asserted before the body is read as ResponseObject<T>.
        return (await response.Content.ReadFromJsonAsync<ResponseObject<T>>())!.Data!;
    }

    [Fact]
    public async Task List_FiltersSortsAndPages()
    {
        var page = await _client.GetFromJsonAsync<ResponsePagination<OrderGroup>>(
            Orders + "?filter={\"statusObj\":0}&sort=id desc&page=2&size=1");
        // Two orders have status New; sorted by id descending, page 2 of size 1 holds Order1, the
        // smaller id.
        Assert.Equal((2, Order1), (page!.TotalCount, Orders + page.Data!.Single().Id));
    }

    [Fact]
    public async Task GetOrderAndPayment_NotFound_Unauthorized()
    {
        Assert.Equal(Order1, Orders + (await Send<OrderGroup>("GET", Order1)).Id);
        Assert.Equal("card", (await Send<OrderPayment>("GET", Orders + "payments/" + Payment1)).PaymentMethodName);
        _client.DefaultRequestHeaders.Remove("X-User-Id");
        // Without X-User-Id the request is rejected with 401 before any lookup.
        await Send<object>("GET", Order1, status: 401);
        _client.DefaultRequestHeaders.Add("X-User-Id", Guid.NewGuid().ToString());
        // A well-formed but foreign user id passes the header check, so reads of another's order
        // give 404 and writes that throw KeyNotFoundException give 400.
        foreach (var (method, url, status) in new[] { ("GET", Order1, 404), ("GET", Orders + "payments/" + Payment1, 404),
            ("PATCH", Order1 + "/payments", 400), ("PUT", Order1 + "/process-payment", 400), ("POST", Order1 + Form, 400) })
            await Send<object>(method, url, status: status);
    }

    [Fact]
    public async Task CreateAndReplacePayment()
    {
        await Send<object>("POST", Order1 + Form, new { description = "added" });
        await Send<object>("PUT", $"{Order1}{Form}/{Payment1}", new { description = "new" });
        var payments = (await Send<OrderGroup>("GET", Order1)).Payments;
        // The replaced payment keeps its position and the posted one is appended after it.
        Assert.Equal(["new", "added"], payments.Select(payment => payment.Description));
    }

    [Fact]
    public async Task PatchPaymentAndFirstPayment()
    {
        var patch = new { description = "x", statusObj = PaymentStatusEnum.Paid };
        var patched = (await Send<List<OrderPayment>>("PATCH", $"{Order1}/payments/{Payment1}", patch)).Single();
        // PaymentMethodName stays "card" because the patch left it null, and statusObj lands in
        // StatusEnumObj.
        Assert.Equal(("x", "card", PaymentStatusEnum.Paid), (patched.Description, patched.PaymentMethodName, patched.StatusEnumObj));
        await Send<object>("PATCH", Order2 + "/payments", patch);
        Assert.Equal("x", (await Send<OrderGroup>("GET", Order2)).Payments.Single().Description);
    }

    [Fact]
    public async Task ProcessPaymentAndCallback_Redirect()
    {
        var result = await Send<PaymentProcessingResult>("PUT", Order1 + "/process-payment");
        var callback = $"{Order1}/process-callback/{Payment1}/{App}";
        Assert.Contains(Uri.EscapeDataString(callback), result.RedirectUrl);
        Assert.Equal(PaymentStatusEnum.Processing, result.Payment!.StatusEnumObj);
        // Before MarkPaid the gateway reports unpaid, so the callback redirects with status
        // Failed.
        Assert.EndsWith("Failed", (await _client.GetAsync(callback)).Headers.Location?.Query);
        PaymentGateway.MarkPaid(result.Payment.TransactionId!);
        // After MarkPaid on the same transaction id, the same callback yields Paid.
        Assert.EndsWith("Paid", (await _client.GetAsync(callback)).Headers.Location?.Query);
    }
}
