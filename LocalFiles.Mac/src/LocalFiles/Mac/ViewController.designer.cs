using Foundation;

namespace LocalFiles.Mac
{
	partial class ViewController
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
