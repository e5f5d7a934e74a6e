/*
 * Order and payment states; members number from zero, so New is 0.
 */
namespace GALREVAN.BaseService.Entities.Enums;

public enum OrderStatusEnum
{
    New, Confirmed, Completed, Cancelled
}

public enum PaymentStatusEnum
{
    Pending, Processing, Paid, Failed
}
