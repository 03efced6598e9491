/*
 * Keeps a local purchase record that lets runs without a user email skip prompting for one year.
 * IsPurchaseConfirmed reads a Base64 file holding an email and a timestamp; when the file is
 * missing, has fewer than two space-separated parts, has an unparsable date or is over a year old,
 * CheckProductLicense opens the payment page and loops on email prompts until LicenseChecker
 * accepts one. SavePurchaseEmail then rewrites the file with the current time. The path is
 * computed once by a static initializer, which also creates its directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace spurger
{
    internal static class PurchaseManager
    {
        // File path for storing the purchase ID
        private static readonly string PurchaseIdFilePath = GetPurchaseIdFilePath();

        public static async Task CheckProductLicense()
        {
            if (!IsPurchaseConfirmed())
            {
                bool purchaseConfirmed = false;
                // The loop exits only on confirmation; an empty email or any other exception is
                // printed by the catch, and the next pass reopens the payment page and asks again.
                while (!purchaseConfirmed)
                {
                    try
                    {
                        Console.WriteLine("No valid purchse license detected.");
                        // Redirect to payment page
                        Console.WriteLine("Redirecting to the payment page...");
                        OpenBrowser("https://buy.stripe.com/PAYMENT_LINK_ID");

                        Console.Write("Once the purchase has been made, please enter the email address you made the purchase with: ");
                        string email = Console.ReadLine();

                        if (string.IsNullOrWhiteSpace(email))
                        {
                            throw new ArgumentException("Email cannot be empty");
                        }

                        if (await ValidatePurchaseIdFormat(email))
                        {
                            SavePurchaseEmail(email);
                            Console.WriteLine("Purchase confirmed. Thank you!");
                            purchaseConfirmed = true;
                        }
                        else
                        {
                            Console.WriteLine("Invalid email provided. Please try again.");
                        }

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message ?? "");
                    }
                }
            }
        }

        private static string GetPurchaseIdFilePath()
        {
            string baseDirectory;

            // Windows keeps the record under roaming application data; other platforms use a
            // hidden folder in HOME.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                baseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MyApp");
            }
            else // Assume macOS/Linux
            {
                baseDirectory = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".myapp");
            }

            Directory.CreateDirectory(baseDirectory); // Ensure directory exists
            return Path.Combine(baseDirectory, "purchase_id.dat");
        }

        private static bool IsPurchaseConfirmed()
        {
            if (!File.Exists(PurchaseIdFilePath))
                return false;

            string decryptedData = DecryptPurchaseId(File.ReadAllText(PurchaseIdFilePath)); // Decrypt stored data

            // The saved format is "email timestamp", so part one is the timestamp written by
            // SavePurchaseEmail and any further parts are ignored.
            string[] dataParts = decryptedData.Split(' ');
            if (dataParts.Length <= 1) return false;

            bool isValidDate = DateTime.TryParse(dataParts[1], out DateTime storedDate);
            if (!isValidDate) return false;

            // Check if one year has passed
            if (DateTime.UtcNow > storedDate.AddYears(1))
                return false;

            return true;
        }


        private static void SavePurchaseEmail(string purchaseId)
        {
            // Writes the email and the current time separated by a space, matching the split in
            // IsPurchaseConfirmed.
            string decryptedData = EncryptPurchaseId(purchaseId + " " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:sszzz"));

            // File.Delete does nothing when no file exists, so the first save also works.
            File.Delete(PurchaseIdFilePath);
            File.WriteAllText(PurchaseIdFilePath, decryptedData);
        }

        private static string EncryptPurchaseId(string purchaseId)
        {
            // Base64 of the UTF-8 bytes, reversed exactly by DecryptPurchaseId; file content that
            // is not valid Base64 makes FromBase64String throw out of IsPurchaseConfirmed.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(purchaseId));
        }

        // Simple decryption method (Base64)
        private static string DecryptPurchaseId(string encryptedId)
        {
            byte[] data = Convert.FromBase64String(encryptedId);
            return System.Text.Encoding.UTF8.GetString(data);
        }
        private static async Task<bool> ValidatePurchaseIdFormat(string user)
        {
            // Short-circuits so a blank entry never causes a network request.
            return !string.IsNullOrWhiteSpace(user) && await LicenseChecker.IsSoftwareLicensed(user);
        }

        private static void OpenBrowser(string url)
        {
            try
            {
                // Shell execution hands the URL to the system's default handler; on failure the
                // URL is printed so the user can still open it and the prompt loop carries on.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unable to open the browser automatically. Please navigate to: {url}");
                Console.WriteLine($"Error: {ex.Message}");
            }
        }
    }
}
