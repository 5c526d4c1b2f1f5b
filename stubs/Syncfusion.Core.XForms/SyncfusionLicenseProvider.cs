// Stand-in for the Syncfusion licence check: no key is valid here, so the controls stay unlicensed.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
            // No key is accepted and nothing is recorded.
        }
    }
}
