/*
 * Keeps the app's license state by talking to a license server over HTTP. It activates a key,
 * checks the stored key at start and then every ten minutes, and asks the server to email a
 * forgotten key. All requests go through postAsync. On a failed status it fetches an init page,
 * keeps that page's Set-Cookie values and XSRF token in fields, and retries once; getHttpClient
 * writes those fields into the default headers of one shared HttpClient. Keys are sent as an MD5
 * hex digest together with a device id hashed from the processor id. The activated key is stored
 * in AppOptions encrypted with a key derived from that device id, so Decrypt recovers it only when
 * getDeviceId returns the same value.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace WeTube.Core.License
{
    class LicenseManager
    {
        /// <summary>
        /// Single shared instance. The private constructor keeps all callers on this one, so the
        /// cookie, token and client fields are shared by every request.
        /// </summary>
        public static LicenseManager Current = new LicenseManager();

        /// <summary>
        /// XSRF token cut out of the init response's Set-Cookie values. It stays null until
        /// postAsync has needed a retry.
        /// </summary>
        private string XSRFTOKEN;
        
        /// <summary>
        /// Every Set-Cookie value from the last init response, sent back as the Cookie header on
        /// later requests.
        /// </summary>
        private IEnumerable<string> COOKIE;
        private HttpClient httpClient;

        /// <summary>
        /// Raised with the result of each check, first from startCheckingLicense and then on every
        /// timer tick. True means the server answered with status "0".
        /// </summary>
        public event EventHandler<bool> LicenseStatusChangeListener;

        /// <summary>
        /// In bits. It sets both the derived key length (256 / 8 = 32 bytes) and the Rijndael block
        /// size, so the salt and IV slots in the stored text are 32 bytes each.
        /// </summary>
        private const int Keysize = 256;
        /// <summary>
        /// Rfc2898DeriveBytes iteration count. Encrypt and Decrypt must use the same value or
        /// previously stored keys no longer decrypt.
        /// </summary>
        private const int DerivationIterations = 1000;

        private LicenseManager()
        {

        }

        /// <summary>
        /// Runs one check immediately, reports it, and then starts a DispatcherTimer that repeats
        /// the check every 10 minutes. Each call to this method creates another timer.
        /// </summary>
        public async void startCheckingLicense()
        {
            var status = await checkLicenseAsync();
            LicenseStatusChangeListener?.Invoke(this, status);
            var licenseTimer = new DispatcherTimer();
            licenseTimer.Tick += LicenseTimer_Tick;
            licenseTimer.Interval = new TimeSpan(0, 10, 0);
            licenseTimer.Start();
        }

        private async void LicenseTimer_Tick(object sender, System.EventArgs e)
        {
            var status = await checkLicenseAsync();
            LicenseStatusChangeListener?.Invoke(this, status);
        }


        /// <summary>
        /// Returns false without any network call when no key is stored. Otherwise it decrypts the
        /// stored key and sends the same three fields as activation. Only a JSON reply whose status
        /// is "0" counts as valid. Parse errors, a missing status, and the "Internal Error" text
        /// from postAsync all end as false.
        /// </summary>
        private async Task<bool> checkLicenseAsync()
        {
            if (AppOptions.instance.licenseKey == null || AppOptions.instance.licenseKey.Length == 0)
            {
                return false;
            }
            var licenseKey = Decrypt(AppOptions.instance.licenseKey);
            Dictionary<string, string> params_ = new Dictionary<string, string> {
                { "key1", md5(licenseKey) },
                { "key2", getDeviceId() },
                { "key3", "200" },
            };
            var res = await postAsync("https://license.example//license/validation/check", params_);
            Log.d("License Check: " + res);
            if (res != null)
            {
                try
                {
                    var obj = (JObject)JObject.Parse(res);
                    var status = obj.GetValue("status").ToString();
                    if ("0".Equals(status))
                    {
                        return true;
                    }
                }
                catch
                {

                }
            }
            return false;  
        }

        /// <summary>
        /// Sends the MD5 of the key along with the device id. On status "0" it stores the key,
        /// encrypted, in AppOptions, which is what later checks read. On any other reply the stored
        /// key is left unchanged.
        /// </summary>
        public async Task<bool> activateAsync(String licenseKey)
        {
            Dictionary<string, string> params_ = new Dictionary<string, string> {
                { "key1", md5(licenseKey) },
                { "key2", getDeviceId() },
                { "key3", "200" },
            };
            var res = await postAsync("https://license.example//license/validation/activate", params_);
            Log.d("License Activation: " + res);
            bool success = false;
            if (res != null)
            {
                try
                {
                    var obj = (JObject)JObject.Parse(res);
                    var status = obj.GetValue("status").ToString();
                    if ("0".Equals(status))
                    {
                        success = true;
                        AppOptions.instance.licenseKey = Encrypt(licenseKey);
                    }
                }
                catch
                {

                }
            }
            return success;
        }

        /// <summary>
        /// Returns the raw response body, or "Internal Error" when postAsync fails. No JSON parsing
        /// is done here.
        /// </summary>
        public async Task<string> forgotLicenseKey(string email)
        {
            Dictionary<string, string> params_ = new Dictionary<string, string> {
                { "email", email },
                { "product", "200" },
            };
            var res = await postAsync("https://license.example//license/validation/forgotkey", params_);
            Log.d("License Activation: " + res);
            return res;
        }

        /// <summary>
        /// Posts the data form-encoded. On a non-success status it requests the init page, saves
        /// its cookies and XSRF token, and posts once more with headers rebuilt by getHttpClient.
        /// The body is returned only for a success status; otherwise the result is the literal
        /// "Internal Error", so callers never get null from here.
        /// </summary>
        private async Task<string> postAsync(string url, Dictionary<string, string> data)
        {
            var contentData = new FormUrlEncodedContent(data);
            var resultLicense = await getHttpClient().PostAsync(url, contentData);
            if (!resultLicense.IsSuccessStatusCode)
            {
                resultLicense = await getHttpClient().GetAsync("https://license.example//license/validation/init");
                if (resultLicense.IsSuccessStatusCode)
                {
                    var arr = resultLicense.Headers.GetValues("Set-Cookie");
                    COOKIE = arr;
                    foreach (var item in arr)
                    {
                        if (item.StartsWith("XSRF-TOKEN="))
                        {
                            // Example: "XSRF-TOKEN=abc%3D; Path=/" becomes "abc%3D; Path=/", then
                            // "abc%3D" after cutting at ';', then "abc=" once %3D is turned back
                            // into '='.
                            XSRFTOKEN = item.Substring("XSRF-TOKEN=".Length);
                            var index = XSRFTOKEN.IndexOf(';');
                            if (index > 0)
                            {
                                XSRFTOKEN = XSRFTOKEN.Substring(0, index);
                            }
                            XSRFTOKEN = XSRFTOKEN.Replace("%3D", "=");
                        }
                    }
                    contentData = new FormUrlEncodedContent(data);
                    resultLicense = await getHttpClient().PostAsync(url, contentData);
                }
            }
            var responseJson = "Internal Error";
            if (resultLicense.IsSuccessStatusCode)
            {
                responseJson = await resultLicense.Content.ReadAsStringAsync();
            }
            return responseJson;
        }
        /// <summary>
        /// Creates the client on first use. On every call it replaces the X-XSRF-TOKEN and Cookie
        /// default headers with the current field values, removing the old ones first because Add
        /// would otherwise append a second value.
        /// </summary>
        private HttpClient getHttpClient()
        {
            if (httpClient == null)
            {
                httpClient = new HttpClient();
            }
            if (XSRFTOKEN != null)
            {
                if (httpClient.DefaultRequestHeaders.Contains("X-XSRF-TOKEN"))
                {
                    httpClient.DefaultRequestHeaders.Remove("X-XSRF-TOKEN");
                }
                httpClient.DefaultRequestHeaders.Add("X-XSRF-TOKEN", XSRFTOKEN);
            }
            if(COOKIE != null)
            {
                if (httpClient.DefaultRequestHeaders.Contains("Cookie"))
                {
                    httpClient.DefaultRequestHeaders.Remove("Cookie");
                }
                httpClient.DefaultRequestHeaders.Add("Cookie", COOKIE);
            }
            
            return httpClient;
        }

        /// <summary>
        /// Returns the lowercase hex MD5 of the UTF-8 bytes of the input. It is used both for the
        /// key sent to the server and for the device id.
        /// </summary>
        private string md5(string str)
        {
            string hash = "";
            using (MD5 md5Hash = MD5.Create())
            {
                hash = GetMd5Hash(md5Hash, str);
            }
            return hash;
        }

        private string GetMd5Hash(MD5 md5Hash, string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte, for example byte 10 becomes "0a",
                // so a 16-byte digest makes 32 characters.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Reads ProcessorId from the first Win32_Processor instance through WMI and returns its
        /// MD5. The same value identifies the device to the server and is the password for Encrypt
        /// and Decrypt.
        /// </summary>
        private string getDeviceId()
        {
            ManagementObjectSearcher mosProcessor = new ManagementObjectSearcher("Select ProcessorId From Win32_processor");

            ManagementObjectCollection moc = mosProcessor.Get();
            string result = "";
            foreach (ManagementObject mo in moc)
            {
                result = mo["ProcessorId"].ToString();
                break;
            }
            result = md5(result);
            return result;
        }

        /// <summary>
        /// Before Base64 the output is laid out as 32 random salt bytes, then 32 random IV bytes,
        /// then the CBC ciphertext with PKCS7 padding. Decrypt splits its input at the same
        /// offsets. The 32-byte key is derived from the device id and the salt.
        /// </summary>
        string Encrypt(string plainText)
        {
            // Salt and IV is randomly generated each time, but is preprended to encrypted cipher text
            // so that the same Salt and IV values can be used when decrypting.  
            var saltStringBytes = Generate256BitsOfRandomEntropy();
            var ivStringBytes = Generate256BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (var password = new Rfc2898DeriveBytes(getDeviceId(), saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    // A 256-bit block, unlike the 128-bit AES block, is why the IV here is 32
                    // bytes.
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                cryptoStream.FlushFinalBlock();
                                var cipherTextBytes = saltStringBytes;
                                cipherTextBytes = cipherTextBytes.Concat(ivStringBytes).ToArray();
                                cipherTextBytes = cipherTextBytes.Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt. Bytes 0–31 are the salt, bytes 32–63 are the IV, and the rest is
        /// ciphertext. The key is re-derived from the current device id using that salt.
        /// </summary>
        string Decrypt(string cipherText)
        {
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();
            using (var password = new Rfc2898DeriveBytes(getDeviceId(), saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // The buffer is sized to the ciphertext, which decrypted text with
                                // its padding removed cannot exceed. Only decryptedByteCount bytes
                                // are turned back into text.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns 32 fresh random bytes from the cryptographic generator. A separate call is made
        /// for each salt and each IV.
        /// </summary>
        private static byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[32]; // 32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }
    }

}
