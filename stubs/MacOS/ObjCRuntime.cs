// A plain stand-in for macOS's ObjCRuntime: just the members that LocalFiles.Mac and the login
// helper name.
namespace ObjCRuntime;

public readonly struct NativeHandle(IntPtr handle)
{
    public IntPtr Handle { get; } = handle;
}

public class Selector(string name)
{
    public string Name { get; } = name;
}
