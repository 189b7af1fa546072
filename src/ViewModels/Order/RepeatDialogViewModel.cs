/*
 * Backs the dialog that confirms repeating an order and, when a cost was supplied, lets the user
 * adjust it first. Model and Text are bound in both directions, so the step buttons rewrite Text
 * and typed text updates Model. Repeat emits the parsed, rounded cost, or null without the cost
 * layout, through _result. Cancel closes without emitting anything.
 */
using System;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DynamicData;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using CalveVia.Client.Common;
using CalveVia.Client.Models;

namespace CalveVia.Client.ViewModels.Order
{
    public class RepeatDialogViewModel : BaseDialogForResultViewModel<Double?>
	{
		/// <summary>
		/// Reads as 0 while no cost was supplied.
		/// </summary>
		public Double Model
		{
			get
			{
				if (_model == null) return 0;

				return _model.Value;
			}
			set => this.RaiseAndSetIfChanged(ref _model, value);
		}
		Double? _model = null;
		public Double Increment => App.Current.Configuration.Cost_Increment;

		public String Text { get => _text; set => this.RaiseAndSetIfChanged(ref _text, value); }
		private String _text;

		public Boolean IsLayoutCostVisible { get; }

		public ReactiveCommand<Unit, Unit> ButtonCostDownClickedCommand { get; }
		public ReactiveCommand<Unit, Unit> ButtonCostUpClickedCommand { get; }
		public ReactiveCommand<Unit, Unit> ButtonRepeatClickedCommand { get; }
		public ReactiveCommand<Unit, Unit> ButtonCancelClickedCommand { get; }

		public RepeatDialogViewModel(Double? model)
			: base()
		{
			ToolbarLogoResource = Resource.Drawable.icons8_repeat_96;
			ToolbarTitle = App.Current.TranslateEngine.GetString("Repeat order", "Order repeat");

			_model = model;
			// Fixed at construction: a null cost hides the cost controls for the dialog's
			// lifetime.
			IsLayoutCostVisible = _model != null;

			this
				.WhenAnyValue(x => x.Model)
				.Select(x => Utilities.DoubleToString(x, App.Current.Configuration.Cost_DecimalPlaces))
				.BindTo(this, x => x.Text);

			// Text that fails to parse or is not positive sets Model to 0; "-3" gives 0.
			this
				.WhenAnyValue(x => x.Text)
				.Select(x => Utilities.TryParseDouble(x, out var y) && y > 0 ? y : 0)
				.BindTo(this, x => x.Model);

			ButtonCostDownClickedCommand = ReactiveCommand.Create(() => onButtonCostDownClicked());
			ButtonCostUpClickedCommand = ReactiveCommand.Create(() => onButtonCostUpClicked());
			ButtonRepeatClickedCommand = ReactiveCommand.Create(() => onButtonRepeatClicked());
			ButtonCancelClickedCommand = ReactiveCommand.Create(() => onButtonCancelClicked());
		}

		void onButtonCostDownClicked()
		{
			var value = Model;
			// Clamps at zero: with Increment 5, 12 becomes 7, while 3 and 5 both become 0.
			Model = value > Increment ? value - Increment : 0;
		}
		void onButtonCostUpClicked()
		{
			Model += Increment;
		}
		void onButtonRepeatClicked()
		{
			Double? result = null;

			// Parses Text rather than Model and rounds it to the configured decimal places;
			// without the cost layout the result stays null.
			if (IsLayoutCostVisible && Utilities.TryParseDouble(Text, out var y))
				result = Math.Round(y, App.Current.Configuration.Cost_DecimalPlaces);

			_result.OnNext((true, result));
			SendClose();
		}
		void onButtonCancelClicked()
		{
			// Closes without emitting a result.
			SendClose();
		}
	}
}
