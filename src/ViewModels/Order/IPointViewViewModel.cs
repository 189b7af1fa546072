/*
 * Point view view-model contract adding an optional toolbar height and a point index.
 */
namespace CalveVia.Client.ViewModels.Order
{
    public interface IPointViewViewModel : IViewViewModel
    {
        int? ToolbarHeight { get; set; }

        int PointIndex { get; set; }
    }
}
