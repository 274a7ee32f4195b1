/*
 * Event data with one flag, set at construction, telling whether an upload succeeded.
 */
namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	internal class UploadCompletedEventArgs : System.EventArgs
	{
		public bool UploadSuccessful { get; private set; }
		internal UploadCompletedEventArgs(bool uploadSuccessful)
		{
			this.UploadSuccessful = uploadSuccessful;
		}
	}
}
