/*
 * Provides a static, parameterless signal that the product list was fetched; listeners subscribe
 * to ProductsFetched.
 */
using UnityEngine.Purchasing;


public class MarketEvents
{
    public delegate void ProductsFetchedDelegate();

    public static event ProductsFetchedDelegate ProductsFetched;

    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    public static void SendProductsFetchedEvent()
    {
        if (ProductsFetched != null)
        {
            ProductsFetched();
        }
    }

}
