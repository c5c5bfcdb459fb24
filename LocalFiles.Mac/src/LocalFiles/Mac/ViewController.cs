using Foundation;
using AppKit;

namespace LocalFiles.Mac
{
	[Register ("ViewController")]
	public partial class ViewController : NSViewController
	{
		/// <summary>
		/// Storyboard loading calls this constructor through the native handle.
		/// </summary>
		protected ViewController (ObjCRuntime.NativeHandle handle) : base (handle)
		{
			// This constructor is required if the view controller is loaded from a xib or a storyboard.
			// Do not put any initialization here, use ViewDidLoad instead.
		}

		/// <summary>
		/// No extra setup; the app's UI lives in the status bar menu.
		/// </summary>
		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();
		}

		public override NSObject RepresentedObject {
			get {
				return base.RepresentedObject;
			}
			set {
				base.RepresentedObject = value;
			}
		}
	}
}
