// Stand-in for the payment provider (a billing host): unpaid unless a test calls MarkPaid.
namespace PaymentProvider;

public static class PaymentGateway
{
    private static readonly HashSet<string?> PaidTransactions = new();

    public static bool IsPaid(string? transactionId) => PaidTransactions.Contains(transactionId);

    public static void MarkPaid(string transactionId) => PaidTransactions.Add(transactionId);
}
