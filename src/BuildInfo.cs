/*
 * Holds the version of this build, which update checks compare catalog versions against.
 */
namespace Keyport;

static class BuildInfo
{
    public const string Version = "1.1.26338.1821";
}
