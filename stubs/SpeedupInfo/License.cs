// Stand-in for the product's licence check, which can't be had here: it always refuses.
namespace SpeedupInfo
{
    public static class License
    {
        public static bool IsValid
        {
            get { return false; }
        }

        public static string CurrentLicense
        {
            get { return "no licence"; }
        }
    }
}
