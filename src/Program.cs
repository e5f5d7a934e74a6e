/*
 * Hosts the controllers with API versioning and registers the three services as singletons, so
 * every request shares one in-memory order list.
 */
using GALREVAN.BaseOrderService.Business;
using GALREVAN.PaymentService.Business;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddApiVersioning().AddMvc();
builder.Services.AddSingleton<IOrderService, OrderService>().AddSingleton<IPaymentService, PaymentService>()
    .AddSingleton<IPaymentProcessor, PaymentProcessor>();

var app = builder.Build();
app.MapControllers();
app.Run();
