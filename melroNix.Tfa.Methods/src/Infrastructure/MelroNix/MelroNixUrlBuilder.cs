using melroNix.Tfa.Methods.Contracts.Dtos;

namespace melroNix.Tfa.Methods.Infrastructure.MelroNix;

internal static class MelroNixUrlBuilder
{
    /// <summary>
    /// The host is trimmed and trailing slashes are dropped. The path is appended unchanged, so it
    /// needs its own leading slash. A blank host yields false and an empty url.
    /// A host stored with its scheme keeps it; a bare host gets "https://".
    /// </summary>
    public static bool TryBuildChallengeUrl(MelroNixSettings settings, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(settings.HostName))
        {
            return false;
        }

        url = BaseUrl(settings.HostName) + settings.ChallengePath;
        return true;
    }

    public static bool TryBuildValidateUrl(MelroNixSettings settings, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(settings.HostName))
        {
            return false;
        }

        url = BaseUrl(settings.HostName) + settings.ValidatePath;
        return true;
    }

    private static string BaseUrl(string hostName)
    {
        var host = hostName.Trim().TrimEnd('/');
        return host.Contains("://") ? host : "https://" + host;
    }
}
