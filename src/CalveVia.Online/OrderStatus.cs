using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalveVia.Online
{
    /// <summary>
    /// The explicit values 0–8 keep each status's number fixed if members are reordered. Done is 0,
    /// so an unset OrderStatus reads as Done, not as an unknown state.
    /// </summary>
    public enum OrderStatus
    {
        /// <summary>
        /// Выполнен
        /// </summary>
        Done = 0,

        /// <summary>
        /// Нет машины
        /// </summary>
        NoCar = 1,

        /// <summary>
        /// Отказ клиента
        /// </summary>
        ClientRefuse = 2,

        /// <summary>
        /// Отказ водителя
        /// </summary>
        DriverRefuse = 3,

        /// <summary>
        /// Расчет
        /// </summary>
        Calculation = 4,

        /// <summary>
        /// Отказ диспетчера
        /// </summary>
        DispatcherFailure = 5,

        /// <summary>
        /// Отказ клиента по стоимости
        /// </summary>
        ClientRefuseCost = 6,

        /// <summary>
        /// Отказ клиента по времени
        /// </summary>
        ClientRefuseTime = 7,

        /// <summary>
        /// Аннулирован
        /// </summary>
        DoneRehandling = 8
    }
}
