/*
 * Lists order payment methods with fixed values: Cash 0, Card 1, Bonus 2.
 */
namespace CalveVia.Online.OrderApi
{
    public enum OrderPaymentMethodEnum
    {
        Cash = 0,
        Card = 1,
        Bonus = 2
    }
}
