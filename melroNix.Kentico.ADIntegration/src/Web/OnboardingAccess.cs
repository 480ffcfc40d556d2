namespace melroNix.Kentico.ADIntegration.Web
{
    /// <summary>
    /// How far the current admin session has come through onboarding (OnboardingGate.GetTier).
    /// </summary>
    public enum OnboardingAccessTier
    {
        Anonymous,
        AuthenticatedPendingLicense,
        FullyOnboarded
    }

    /// <summary>
    /// The onboarding page a request is for, so OnboardingGate can redirect one visited out of order.
    /// </summary>
    public enum OnboardingPageKind
    {
        Database,
        Registration,
        Login,
        LicenseActivation
    }
}
