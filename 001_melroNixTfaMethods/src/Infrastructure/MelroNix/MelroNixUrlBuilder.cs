using melroNix.Tfa.Methods.Contracts.Dtos;

namespace melroNix.Tfa.Methods.Infrastructure.MelroNix;

internal static class MelroNixUrlBuilder
{
    /// <summary>
    /// The host is trimmed and trailing slashes are dropped. The path is appended unchanged, so it
    /// needs its own leading slash. A blank host yields false and an empty url.
    /// </summary>
    public static bool TryBuildChallengeUrl(MelroNixSettings settings, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(settings.HostName))
        {
            return false;
        }

        url = $"https://{settings.HostName.Trim().TrimEnd('/')}{settings.ChallengePath}";
        return true;
    }

    public static bool TryBuildValidateUrl(MelroNixSettings settings, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(settings.HostName))
        {
            return false;
        }

        url = $"https://{settings.HostName.Trim().TrimEnd('/')}{settings.ValidatePath}";
        return true;
    }
}
