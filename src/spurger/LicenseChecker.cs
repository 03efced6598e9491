/*
 * Asks a remote endpoint whether a user email holds a license, using SPURGER_LICENSE_URL when set
 * or a built-in default; any success status code counts as licensed.
 */
using System.Net.Http;

namespace spurger
{
    internal static class LicenseChecker
    {
        public static async Task<bool> IsSoftwareLicensed(string user)
        {
            using var client = new HttpClient();
            string licenseApiUrl = (Environment.GetEnvironmentVariable("SPURGER_LICENSE_URL") ?? "https://licensing.example/wp-json/spurger/license") + "?user=" + Uri.EscapeDataString(user ?? string.Empty);
            var response = await client.GetAsync(licenseApiUrl);
            return response.IsSuccessStatusCode;
        }
    }
}
