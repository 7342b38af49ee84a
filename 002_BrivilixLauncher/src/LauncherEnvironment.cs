/*
 * Fixed launcher settings: development mode off and the launcher origin.
 */
namespace Brivilix.Launcher;

public static class LauncherEnvironment
{
    public static bool IsDevelopment => false;
    public static readonly Uri Origin = new("https://launcher.example");
}
