/*
 * Case-insensitive ordinal substring test that is false when either argument is null; an empty
 * phrase matches any non-null text.
 */
namespace QuabeLia
{
    public static class Teksty
    {
        public static bool Zawiera(string tekst, string fraza)
        {
            return tekst != null && fraza != null && tekst.IndexOf(fraza, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
