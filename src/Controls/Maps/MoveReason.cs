/*
 * Lists the four sources a map move can be attributed to.
 */
namespace CalveVia.Client.Controls.Maps
{
    public enum MoveReason
    {
        User,
        UserControl,
        Developer,
        System
    }
}
