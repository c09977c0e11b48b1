/*
 * Stand-in for the maker's licence check, which is not part of this source. The build counts as
 * commercial, no key is made here and every key is refused, so the free tier (20 vocabulary
 * words, no flashcards, export or AI tools) stays in force.
 */
namespace CornerTranslator
{
    public static class LicenseService
    {
        public static bool IsCommercialBuild => true;

        public static bool IsProUnlocked(AppSettings settings) => ValidateKey(settings?.LicenseKey ?? "");

        public static bool ValidateKey(string key) => false;
    }
}
