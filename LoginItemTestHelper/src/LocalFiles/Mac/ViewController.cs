/*
 * Declares a view controller that adds no behavior of its own: view loading and the represented
 * object pass straight through to the NSViewController base.
 */
using AppKit;
using Foundation;

namespace LocalFiles.Mac
{
    /// <summary>
    /// Register exposes this class to the Objective-C runtime under this name, so a storyboard can
    /// create it.
    /// </summary>
    [Register("ViewController")]
    public class ViewController : NSViewController
    {
        #region Constructors
        // Called when created from unmanaged code
        protected ViewController(ObjCRuntime.NativeHandle handle) : base(handle)
        {
        }
        #endregion

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }

        void ReleaseDesignerOutlets()
        {
        }
    }
}
