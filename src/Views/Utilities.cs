/*
 * Static helpers that work from whatever activity PlatformUtilities reports as current. They run
 * code on its UI thread, start a view with its view model passed as JSON, await a view's result,
 * and reach the configured contacts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Common;
using CalveVia.Client.Json;
using CalveVia.Client.Models;
using CalveVia.Client.ViewModels;
using Newtonsoft.Json;
using ReactiveUI.AndroidSupport;
using ua.com.calvevia.online;
using ua.com.calvevia.online.ui;

namespace CalveVia.Client.Views
{
	public static class Utilities
	{
		/// <summary>
		/// Does nothing when there is no current activity.
		/// </summary>
		public static void RunOnUiThread(Action action) => PlatformUtilities.Activity?.RunOnUiThread(action);

		public static void ShowView<TView, TViewModel>(TViewModel viewModel, bool doClearTop = false) where TView : BaseView<TViewModel> where TViewModel : class, IViewViewModel
		{
			if (!(PlatformUtilities.Activity is Activity activity))
				return;
			var intent = new Intent(activity, typeof(TView));
			// The view model travels as JSON under the "viewModel" extra; a null model adds no
			// extra.
			if (viewModel != null)
				intent.PutExtra("viewModel", Json.Utilities.SerializeObject(viewModel));
			// doClearTop adds ClearTop and NewTask; otherwise the intent keeps its default flags.
			ActivityFlags? flags = null;
			if (doClearTop)
				flags = ActivityFlags.ClearTop | ActivityFlags.NewTask;
			if (flags != null)
				intent.AddFlags(flags.Value);
			activity.StartActivity(intent);
		}

		public static Task<(bool IsSuccess, TResult Result)> ShowViewForResult<TView, TViewModel, TResult>(TViewModel viewModel, int requestCode) where TView : BaseView<TViewModel>, IViewForResult<TViewModel, TResult> where TViewModel : class, IViewForResultViewModel<TResult>
		{
			// A current activity that isn't a ReactiveAppCompatActivity becomes null, which yields
			// (false, default).
			var activity = PlatformUtilities.Activity as ReactiveAppCompatActivity;
			return ShowViewForResult<TView, TViewModel, TResult>(viewModel, requestCode, activity);
		}
		public static async Task<(bool IsSuccess, TResult Result)> ShowViewForResult<TView, TViewModel, TResult>(TViewModel viewModel, int requestCode, ReactiveAppCompatActivity activity) where TView : BaseView<TViewModel>, IViewForResult<TViewModel, TResult> where TViewModel : class, IViewForResultViewModel<TResult>
		{
			if (activity == null)
				return (false, default);
			var intent = new Intent(activity, typeof(TView));
			if (viewModel != null)
				intent.PutExtra("viewModel", Json.Utilities.SerializeObject(viewModel));
			var result = await activity.StartActivityForResultAsync(intent, requestCode);
			// Only Result.Ok counts as success. Its value is JSON-deserialized from the "result"
			// extra, and Ok without that extra gives (true, default).
			if (result.Item1 == Result.Ok)
			{
				TResult viewResult = default;
				if (result.Item2 != null && result.Item2.HasExtra("result"))
				{
					var json = result.Item2.GetStringExtra("result");
					viewResult = JsonConvert.DeserializeObject<TResult>(json);
				}
				return (true, viewResult);
			}
			return (false, default);
		}

		public static async Task<bool> ShowContactList()
		{
			var contactList = App.Current?.Configuration?.ContactList;
			if (contactList == null || !contactList.Any())
				return false;
			// A single contact is called directly with its trimmed number, a blank number giving
			// false; two or more open ContactDialog and return its success flag.
			if (contactList.Count() == 1)
			{
				var phoneNumber = contactList.FirstOrDefault()?.PhoneNumber?.Trim();
				if (!string.IsNullOrEmpty(phoneNumber))
					return await App.Current.CallPhone(phoneNumber);
				return false;
			}
			var viewModel = new ContactDialogViewModel();
			var view = new ContactDialog(viewModel);
			var result = await view.ShowForResult();
			return result.Item1;
		}
	}
}
