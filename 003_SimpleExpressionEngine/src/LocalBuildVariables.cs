/// <summary>
/// A single global flag, IsLocalBuild, starting false and freely reassignable.
/// </summary>
public class LocalBuildVariables
{
    public static bool IsLocalBuild = false;
}
