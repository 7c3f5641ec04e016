// Status of an item's stock.
namespace QuavaNex.Core;

/// <summary>
/// Defaults to Ok, whose value is zero.
/// </summary>
public enum StockStatus
{
    Ok = 0,
    Low = 1,
    /// <summary>
    /// Values rise as stock shrinks.
    /// </summary>
    Out = 2,
    /// <summary>The same as Out, under the name the inventory report uses.</summary>
    OutOfStock = Out
}
