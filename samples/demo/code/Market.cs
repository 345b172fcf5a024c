/// <summary>
/// The demo's own C#: a public static class's public static methods are script functions,
/// called by class and name: <c>$ price = Market.Discount(12, 25)</c>.
/// </summary>
public static class Market
{
    /// <summary>The price less a percentage, rounded to whole coins.</summary>
    public static double Discount(double price, double percent) => Math.Round(price * (100 - percent) / 100);
}
