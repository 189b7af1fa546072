/*
 * Builds a GoogleApiClient during activity creation when the subclass lists at least one API,
 * adding each API and registering the view as connection and failure listener. EnableAutoManage
 * ties connect and disconnect to the activity lifecycle. The callbacks here only write debug
 * output, and subclasses can extend OnConnected.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Gms.Common.Apis;
using Android.OS;
using CalveVia.Client.ViewModels;

namespace CalveVia.Client.Views
{
	public abstract class BaseGoogleApiView<TViewModel> : BaseView<TViewModel>, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener where TViewModel : class, IViewViewModel
	{
		protected abstract IEnumerable<Api> GoogleApiList { get; }
		protected abstract int GoogleApiClientId { get; }

		GoogleApiClient _googleApiClient;
		public GoogleApiClient GoogleApiClient => this._googleApiClient;

		protected override void OnCreateInternal()
		{
			base.OnCreateInternal();

			IEnumerable<Api> googleApiList = this.GoogleApiList;
			// A null or empty API list leaves GoogleApiClient null, so callers must handle that.
			if (googleApiList != null && googleApiList.Any())
			{
				GoogleApiClient.Builder clientBuilder = new GoogleApiClient.Builder(this, this, this);
				foreach (Api googleApi in googleApiList)
					clientBuilder.AddApi(googleApi);
				// GoogleApiClientId identifies this auto-managed client to the activity.
				this._googleApiClient = clientBuilder
					.EnableAutoManage(this, this.GoogleApiClientId, this)
					.Build();
			}
		}

		public virtual void OnConnected(Bundle connectionHint)
		{
			CalveVia.Client.Utilities.Debug.WriteLine(this);
		}

		public void OnConnectionSuspended(int cause)
		{
			CalveVia.Client.Utilities.Debug.WriteLine(this, $"cause={cause}");
		}

		public void OnConnectionFailed(Android.Gms.Common.ConnectionResult result)
		{
			// A null result is logged as the text NULL instead of its error code and message.
			CalveVia.Client.Utilities.Debug.WriteLine(this, $"result=" + (result == null ? "NULL" : $"[ErrorCode={result.ErrorCode},ErrorMessage={result.ErrorMessage}]"));
		}
	}
}
