/*
 * Lists four payment methods: cash, card, bonus and noncash.
 */
namespace CalveVia.Client.Models.Payment
{
    public enum MethodEnum
    {
        Cash,
        Card,
        Bonus,
        Noncash
    }
}
