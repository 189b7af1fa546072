/*
 * Assigns nine order outcomes explicit int values 0 through 8, from Done to DoneRehandling.
 */
namespace CalveVia.Client
{
    public enum OrderStatus: int
    {
        Done              = 0,
        NoCar             = 1,
        ClientRefuse      = 2,
        DriverRefuse      = 3,
        Calculation       = 4,
        DispatcherFailure = 5,
        ClientRefuseCost  = 6,
        ClientRefuseTime  = 7,
        DoneRehandling    = 8
    }
}
