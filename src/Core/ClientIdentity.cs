using Rhino;
using Rhino.Runtime;

namespace ZenriLio.Core;

/// <summary>
/// Identity of the Rhino plugin and its host, surfaced to the backend on
/// requests so we can tell which plugin + Rhino + platform combination
/// each user is running.
/// </summary>
public static class ClientIdentity
{
    /// <summary>
    /// Plugin's version, e.g. "0.4.2+a1b2c3d". Sourced from
    /// <see cref="EnvironmentConfig.PluginVersion"/> which reads the
    /// embedded <c>AssemblyInformationalVersion</c>.
    /// </summary>
    public static string PluginVersion => EnvironmentConfig.PluginVersion;

    /// <summary>Host Rhino version, e.g. "8.12.25156.15001".</summary>
    public static string RhinoVersion => RhinoApp.Version.ToString();

    /// <summary>"windows" | "mac". Sourced from Rhino.Runtime.HostUtils.</summary>
    public static string Platform => HostUtils.RunningOnWindows ? "windows" : "mac";

    /// <summary>
    /// Server deployment lane the plugin talks to. Always
    /// <c>"production"</c>.
    /// </summary>
    public static string Env => EnvironmentConfig.Environment;
}
