namespace SolvaLio.Services;

/// <summary>Shows a release version (year.month.build) as the user sees it: without the build metadata after '+'.</summary>
public static class CalVerFormatter
{
    public static string Format(string version) => version.Split('+')[0].Trim();
}
