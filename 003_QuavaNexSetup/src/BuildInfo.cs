/// <summary>
/// Version strings compiled into the build: a display version and a four-part assembly version.
/// </summary>
static class BuildInfo
{
    public const string Version = "2.5.1";
    public const string AssemblyVersion = "2.5.1.0";
}
