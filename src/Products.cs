/// <summary>
/// Base catalogue returning empty lists, "error" names and -1 for the no-ads index; ProductManager
/// reads it through RegisterProducts, so real products come from subclasses overriding the virtual
/// members.
/// </summary>
public class Products {
    public Products() {
    }

    public virtual int GetNumberOfProducts() {
        return 0;
    }

    /// <summary>
    /// Not virtual: it counts whatever the override of GetNonConsumableProductNames returns.
    /// </summary>
    public int GetNumberOfNonConsumableProducts() {
        string[] nonConsProds = this.GetNonConsumableProductNames();
        return nonConsProds.Length;
    }

    public virtual string[] GetProductNames() {
        return new string[0];
    }

    public virtual string[] GetConsumableProductNames() {
        return new string[0];
    }

    public virtual string[] GetNonConsumableProductNames() {
        return new string[0];
    }

    public virtual string GetProductName(int index) {
        return "error";
    }

    public virtual string GetEnumName(int index) {
        return "error_enum";
    }

    public virtual bool HasPurchasedNoAds() {
        return false;
    }

    public virtual int GetNoAdsProduct() {
        return -1;
    }

}
