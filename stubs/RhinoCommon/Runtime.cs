// Stand-in for RhinoCommon's Rhino.Runtime.HostUtils: what this machine is.
namespace Rhino.Runtime;

public static class HostUtils
{
    public static bool RunningOnWindows => OperatingSystem.IsWindows();
    public static bool RunningOnOSX => OperatingSystem.IsMacOS();
}
