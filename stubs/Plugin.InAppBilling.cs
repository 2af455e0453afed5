// Stand-in for Plugin.InAppBilling, the phone's app store, which is not served here. The store
// connects and lists the products it is asked for, but answers unpaid: a purchase comes back pending,
// with no token, unless a test's own call has set Pays. A paid purchase gets a new token and is kept
// as owned and not consumed, so GetPurchasesAsync returns it afterwards.
namespace Plugin.InAppBilling;

public enum ItemType
{
    InAppPurchase
}

public enum PurchaseState
{
    Pending,
    Purchased
}

public enum ConsumptionState
{
    NoYetConsumed,
    Consumed
}

public class InAppBillingProduct
{
    public string ProductId { get; init; } = string.Empty;
}

public class InAppBillingPurchase
{
    public string ProductId { get; init; } = string.Empty;

    public string? PurchaseToken { get; init; }

    public PurchaseState State { get; init; }

    public ConsumptionState ConsumptionState { get; init; }
}

public class InAppBillingPurchaseException(string purchaseError) : Exception(purchaseError)
{
    public string PurchaseError { get; } = purchaseError;
}

public static class CrossInAppBilling
{
    public static InAppBilling Current { get; } = new();
}

public class InAppBilling
{
    readonly List<InAppBillingPurchase> _owned = [];
    bool _connected;

    /// <summary>
    /// Whether the store charges a purchase. Only a test sets it.
    /// </summary>
    public bool Pays { get; set; }

    public Task<bool> ConnectAsync(bool enablePendingPurchases)
    {
        _connected = true;
        return Task.FromResult(true);
    }

    public Task DisconnectAsync()
    {
        _connected = false;
        return Task.CompletedTask;
    }

    public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
    {
        return Task.FromResult(productIds.Select(id => new InAppBillingProduct { ProductId = id }));
    }

    public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
    {
        return Task.FromResult<IEnumerable<InAppBillingPurchase>>(_owned.ToList());
    }

    public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
    {
        if (!_connected)
            throw new InAppBillingPurchaseException("Not connected to the store");

        if (!Pays)
            return Task.FromResult(new InAppBillingPurchase { ProductId = productId, State = PurchaseState.Pending });

        var purchase = new InAppBillingPurchase
        {
            ProductId = productId,
            PurchaseToken = Guid.NewGuid().ToString("N"),
            State = PurchaseState.Purchased,
            ConsumptionState = ConsumptionState.NoYetConsumed
        };
        _owned.Add(purchase);
        return Task.FromResult(purchase);
    }
}
