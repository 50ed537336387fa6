/*
 * Issues, stores and checks licenses bound to this machine. MachineFingerprint hashes the results
 * of two WMI queries into a machine identity. Requests are built with PayloadCodec.BuildPayload
 * and sent with PostJson, and a reply is accepted only if ParseLicense verifies its RSA signature
 * with the embedded public key. Accepted replies are saved unchanged under the roaming application
 * data folder. LoadSavedLicense, LoadLicense and ValidateLicense re-parse and re-verify that file
 * on every call, then compare product, key and fingerprint. The key from Strings.B() skips the
 * server and gets an in-memory license from CreateTrialLicense.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace App.Dialogs
{
    static class LicenseService
    {
        /// <summary>
        /// Passed by ref so that each helper advances the caller's position. Reading past the end
        /// of bytes throws IndexOutOfRangeException.
        /// </summary>
        struct ReadCursor
        {
            public byte[] bytes;
            public int position;
        }

        private const string LicenseServerUrl = "https://license.vendor.example";
        private const string AppName = "MiriLia";
        private const int TrialDays = 7;
        private const int ReminderDays = 4;
        public const string LocalFreeKey = "LOCAL-FREE";

        /// <summary>
        /// Decoded by LoadPublicKey each time ParseLicense verifies a signature.
        /// </summary>
        private static readonly string PublicKeyPem = Strings.aV();

        static byte ReadByte(ref ReadCursor cursor)
        {
            byte[] data = cursor.bytes;
            int index = cursor.position;
            cursor.position = index + 1;
            return data[index];
        }

        /// <summary>
        /// Reads a DER length. A first byte below 128 is the length itself. Otherwise its low 7
        /// bits count the big-endian bytes that follow, so 0x82 0x01 0x0A gives count 2 and length
        /// (0x01 &lt;&lt; 8) | 0x0A = 266.
        /// </summary>
        static int ReadLength(ref ReadCursor cursor)
        {
            byte[] data = cursor.bytes;
            int first, count, length;
            int index = cursor.position;
            cursor.position = index + 1;

            first = data[index];

            if (first < 128)
            {
                return first;
            }

            count = first & 127;

            length = 0;

            for (int i = 0; i < count; i++)
            {
                int shifted = length << 8;

                byte[] buffer = cursor.bytes;
                index = cursor.position;

                cursor.position = index + 1;

                length = shifted | buffer[index];
            }

            return length;
        }

        /// <summary>
        /// Built locally with no server call, and fixed to one device. Every rejection path in
        /// LoadLicense returns one of these instead of null.
        /// </summary>
        public static License CreateTrialLicense()
        {
            License license = new License();
            license.LicenseKey = Strings.B();
            license.MachineId = MachineFingerprint();
            license.ProductName = Strings.b();
            license.CustomerName = Strings.N();
            license.IssuedAt = DateTime.UtcNow.ToString(Strings.n());
            license.ExpiresAt = Strings.N();
            license.IsTrial = false;
            license.MaxDevices = 1;
            license.IsPersistent = false;
            license.IsSuspended = false;
            license.Edition = Strings.c();
            return license;
        }

        /// <summary>
        /// An empty key or the Strings.B() key returns the local license without touching disk.
        /// Otherwise the saved file must verify and match the product and key (both ignoring case)
        /// and this machine's fingerprint (exactly). Expiry is not checked here.
        /// </summary>
        public static License LoadLicense(string key)
        {
            if (key == Strings.B() || string.IsNullOrEmpty(key))
            {
                return CreateTrialLicense();
            }

            License license = LoadSavedLicense();

            if (license == null)
            {
                return CreateTrialLicense();
            }

            if (!string.Equals(license.ProductName, Strings.b(), StringComparison.OrdinalIgnoreCase))
            {
                return CreateTrialLicense();
            }

            if (!string.Equals(license.LicenseKey, key, StringComparison.OrdinalIgnoreCase))
            {
                return CreateTrialLicense();
            }

            if (license.MachineId != MachineFingerprint())
            {
                return CreateTrialLicense();
            }

            return license;
        }

        private static string LicenseFilePath
        {
            get
            {
                // Recomputed on every access from the ApplicationData folder plus two fixed path
                // segments.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.b(), Strings.C());
            }
        }

        /// <summary>
        /// Adds one prefixed entry per object each WMI query returns. A query that throws adds a
        /// fixed fallback entry instead, so a hash is always produced, but it differs from the one
        /// made when the query succeeds.
        /// </summary>
        public static string MachineFingerprint()
        {
            List<string> parts = new List<string>();

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Strings.O()))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        parts.Add(Strings.o() + item[Strings.P()]?.ToString());
                    }
                }
            }
            catch
            {
                parts.Add(Strings.p());
            }

            try
            {
                using (ManagementObjectSearcher boardSearcher = new ManagementObjectSearcher(Strings.Q()))
                {
                    foreach (ManagementObject board in boardSearcher.Get())
                    {
                        parts.Add(Strings.q() + board[Strings.R()]?.ToString());
                    }
                }
            }
            catch
            {
                parts.Add(Strings.r());
            }

            // BitConverter.ToString gives hyphen-separated uppercase hex pairs, which then go
            // through Replace and are lowercased. The same formatting is used in LicenseFileHash.
            return BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(string.Join(Strings.S(), parts)))).Replace(Strings.s(), Strings.T()).ToLower();
        }

        /// <summary>
        /// Strips fixed text from the embedded key and decodes the base64. It then walks the DER in
        /// the order of an X.509 SubjectPublicKeyInfo: outer sequence header, algorithm block
        /// skipped by its length, bit string header, then the key sequence holding the modulus and
        /// exponent integers.
        /// </summary>
        static RSACryptoServiceProvider LoadPublicKey()
        {
            ReadCursor cursor;
            cursor.bytes = Convert.FromBase64String(PublicKeyPem.Replace(Strings.t(), Strings.T()).Replace(Strings.U(), Strings.T()).Replace(Strings.u(), Strings.T()));
            cursor.position = 0;
            ReadByte(ref cursor);
            ReadLength(ref cursor);
            ReadByte(ref cursor);
            int skip = ReadLength(ref cursor);
            cursor.position = cursor.position + skip;
            ReadByte(ref cursor);
            ReadLength(ref cursor);

            int modulusLength;
            byte[] modulus;
            int exponentLength;
            byte[] exponent;
            // Steps over one byte without reading a length. In a bit string this is the count of
            // unused bits.
            int index = cursor.position;
            cursor.position = index + 1;
            ReadByte(ref cursor);
            ReadLength(ref cursor);
            ReadByte(ref cursor);
            modulusLength = ReadLength(ref cursor);
            // DER adds a leading zero byte to keep a high-bit integer positive. It is dropped so
            // Modulus holds only the magnitude, turning for example 257 encoded bytes into a
            // 256-byte modulus.
            if (cursor.bytes[cursor.position] == 0)
            {
                index = cursor.position;
                cursor.position = index + 1;
                modulusLength--;
            }

            modulus = cursor.bytes.Skip(cursor.position).Take(modulusLength).ToArray();
            cursor.position = cursor.position + modulusLength;
            ReadByte(ref cursor);
            exponentLength = ReadLength(ref cursor);
            exponent = cursor.bytes.Skip(cursor.position).Take(exponentLength).ToArray();

            // Only the public parameters are imported, so this provider can verify but not sign.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            return rsa;
        }

        /// <summary>
        /// The text may hold an outer wrapped value, which is unescaped and used instead. The
        /// payload and signature are then extracted, and the fields are read only after the
        /// signature checks out. Any exception, such as bad base64 or a bad integer, makes the
        /// result null.
        /// </summary>
        public static License ParseLicense(string text)
        {
            try
            {
                string inner = PayloadCodec.ExtractValue(text, Strings.V());

                if (inner != null)
                {
                    text = inner.Replace(Strings.v(), Strings.W()).Replace(Strings.w(), Strings.X());
                }

                string payload = PayloadCodec.ExtractPayload(text);

                if (payload != null)
                {
                    payload = payload.Replace(Strings.v(), Strings.W()).Replace(Strings.w(), Strings.X());
                }

                string signature = PayloadCodec.ExtractValue(text, Strings.x());

                if (payload == null || signature == null)
                {
                    return null;
                }

                byte[] signatureBytes = Convert.FromBase64String(signature);
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);

                // Verification runs over the UTF-8 bytes of the unescaped payload, so the
                // signature must cover exactly that text. The hash name from Strings.Y() is mapped
                // to its OID.
                if (!LoadPublicKey().VerifyData(payloadBytes, CryptoConfig.MapNameToOID(Strings.Y()), signatureBytes))
                {
                    return null;
                }

                payload = payload.Replace(Strings.w(), Strings.X()).Replace(Strings.v(), Strings.W());
                License license = new License();
                license.LicenseKey = PayloadCodec.ExtractValue(payload, Strings.y());
                license.MachineId = PayloadCodec.ExtractValue(payload, Strings.Z());
                license.ProductName = PayloadCodec.ExtractValue(payload, Strings.z());
                license.CustomerName = PayloadCodec.ExtractValue(payload, Strings.aA());
                license.IssuedAt = PayloadCodec.ExtractValue(payload, Strings.aa());
                license.RequestId = PayloadCodec.ExtractValue(payload, Strings.aB());
                license.ExpiresAt = PayloadCodec.ExtractValue(payload, Strings.ab());
                license.IsTrial = PayloadCodec.HasFlag(payload, Strings.aC());
                license.MaxDevices = PayloadCodec.ExtractInt(payload, Strings.ac(), 999999);
                license.IsPersistent = PayloadCodec.ExtractBool(payload, Strings.aD(), true);
                license.IsSuspended = PayloadCodec.ExtractBool(payload, Strings.ad(), false);
                license.Edition = PayloadCodec.ExtractValue(payload, Strings.aE()) ?? Strings.ae();

                return license;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites any earlier file. Exceptions are not caught
        /// here.
        /// </summary>
        public static void SaveLicense(string content)
        {
            string directory = Path.GetDirectoryName(LicenseFilePath);

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(LicenseFilePath, content, Encoding.UTF8);
        }

        /// <summary>
        /// Null when the file is missing, cannot be read, or fails ParseLicense's checks.
        /// </summary>
        public static License LoadSavedLicense()
        {
            try
            {
                if (!File.Exists(LicenseFilePath))
                {
                    return null;
                }

                return ParseLicense(File.ReadAllText(LicenseFilePath));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Hashes the raw bytes of the saved license file; StartTrial sends the result. A missing
        /// or unreadable file gives Strings.T().
        /// </summary>
        static string LicenseFileHash()
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(LicenseFilePath);
                return BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace(Strings.s(), Strings.T()).ToLower();
            }
            catch
            {
                return Strings.T();
            }
        }

        /// <summary>
        /// WebClient.UploadString posts the body and throws WebException on a non-success status,
        /// which the callers inspect.
        /// </summary>
        static string PostJson(string url, string body)
        {
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = Strings.aF();
                return client.UploadString(url, body);
            }
        }

        /// <summary>
        /// The checks run in order: wrong product, no saved license, key mismatch ignoring case,
        /// machine mismatch, then expiry against UTC now. The first failure decides the message.
        /// </summary>
        public static (bool valid, string message) ValidateLicense(string key)
        {
            License license = LoadSavedLicense();

            if (license != null && !string.Equals(license.ProductName, Strings.b(), StringComparison.OrdinalIgnoreCase))
            {
                return (false, Strings.af());
            }

            if (license == null)
            {
                return (false, Strings.aG());
            }

            if (!string.Equals(license.LicenseKey, key, StringComparison.OrdinalIgnoreCase))
            {
                return (false, Strings.ag());
            }

            if (license.MachineId != MachineFingerprint())
            {
                return (false, Strings.aH());
            }

            DateTime expires = DateTime.Parse(license.ExpiresAt);
            DateTime now = DateTime.UtcNow;

            if (now > expires)
            {
                return (false, Strings.ah());
            }

            // Truncated toward zero. Expiry 2.5 days away gives daysLeft 2 and daysUsed 5, and
            // takes the warning branch. With 10 days left, the plain valid message is returned.
            int daysLeft = (int)(expires - now).TotalDays;
            int daysUsed = 7 - daysLeft;

            if (daysLeft <= 3)
            {
                bool ok = true;
                return (ok, Strings.aI() + daysUsed + Strings.ai() + daysLeft + Strings.aJ());
            }

            return (true, Strings.aj());
        }

        /// <summary>
        /// Sends the uppercased key, fingerprint, machine name and a fresh request id. The signed
        /// reply must echo that id, so a reply signed for another request is rejected. It must also
        /// name this machine and product before it is saved.
        /// </summary>
        public static (bool success, string message) ActivateOnline(string key)
        {
            string machineId = MachineFingerprint();
            string requestId = Guid.NewGuid().ToString(Strings.aK());
            string payload = PayloadCodec.BuildPayload(new Dictionary<string, string>
            {
                [Strings.y()] = key.ToUpper(),
                [Strings.Z()] = machineId,
                [Strings.ak()] = Environment.MachineName,
                [Strings.aB()] = requestId
            });

            try
            {
                string response = PostJson(Strings.aL(), payload);
                License license = ParseLicense(response);

                if (license == null)
                {
                    return (false, Strings.al());
                }

                if (license.RequestId != requestId)
                {
                    return (false, Strings.aM());
                }

                if (license.MachineId != machineId)
                {
                    return (false, Strings.am());
                }

                if (!string.Equals(license.ProductName, Strings.b(), StringComparison.OrdinalIgnoreCase))
                {
                    return (false, Strings.af());
                }

                SaveLicense(response);
                return (true, Strings.aN() + license.CustomerName);
            }
            catch (WebException ex)
            {
                // A 403 response gets its own message. Any other WebException, including one with
                // no response, gets the generic one, while non-web exceptions are not caught.
                HttpStatusCode? status = (ex.Response as HttpWebResponse)?.StatusCode;
                return status == HttpStatusCode.Forbidden ? (false, Strings.an()) : (false, Strings.aO());
            }
        }

        /// <summary>
        /// Sends the key, the fingerprint, the hash of the current license file and a fresh request
        /// id. A verified reply that echoes the id and names this product is saved.
        /// </summary>
        public static (bool success, string message) StartTrial(string key)
        {
            if (key == Strings.B())
            {
                return (true, Strings.ao());
            }

            string machineId = MachineFingerprint();
            string requestId = Guid.NewGuid().ToString(Strings.aK());
            string payload = PayloadCodec.BuildPayload(new Dictionary<string, string>
            {
                [Strings.y()] = key.ToUpper(),
                [Strings.Z()] = machineId,
                [Strings.aP()] = LicenseFileHash(),
                [Strings.aB()] = requestId
            });

            try
            {
                string response = PostJson(Strings.ap(), payload);
                License license = ParseLicense(response);

                if (license == null || license.RequestId != requestId)
                {
                    return (false, Strings.aQ());
                }

                if (!string.Equals(license.ProductName, Strings.b(), StringComparison.OrdinalIgnoreCase))
                {
                    return (false, Strings.af());
                }

                SaveLicense(response);
                return (true, Strings.aq());
            }
            catch (WebException ex)
            {
                HttpStatusCode? status = (ex.Response as HttpWebResponse)?.StatusCode;
                // Only a 403 counts as failure. Other network errors and all other exceptions
                // return success with the Strings.ao() message, the same one the special key gets.
                // EvaluateLicense takes that message as a cue to fall back to local validation.
                return status == HttpStatusCode.Forbidden ? (false, Strings.aR()) : (true, Strings.ao());
            }
            catch
            {
                return (true, Strings.ao());
            }
        }

        /// <summary>
        /// The special key succeeds at once. Otherwise StartTrial runs: its Strings.ao() result
        /// means offline or special, so the saved license must pass ValidateLicense. Any other
        /// failure deletes the saved file and returns StartTrial's message. After that, a saved
        /// license with a negative day count fails, one with 0 to 14 days succeeds with a countdown
        /// message, and everything else gets the default success message.
        /// </summary>
        public static (bool success, string message) EvaluateLicense(string key)
        {
            if (key == Strings.B())
            {
                return (true, Strings.ar());
            }

            var (success, message) = StartTrial(key);

            if (message == Strings.ao())
            {
                var (valid, validationMessage) = ValidateLicense(key);
                if (!valid)
                {
                    return (false, validationMessage);
                }
            }
            else if (!success)
            {
                try
                {
                    // Builds the same path as LicenseFilePath, so later loads find no file and
                    // fall back.
                    File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.b(), Strings.C()));
                }
                catch
                { }

                return (false, message);
            }

            License license = LoadSavedLicense();

            if (license != null)
            {
                int daysLeft = (int)(DateTime.Parse(license.CustomerName) - DateTime.UtcNow).TotalDays;
                if (daysLeft < 0)
                {
                    return (false, Strings.aS());
                }

                if (daysLeft <= 14)
                {
                    bool ok = true;
                    return (ok, Strings.@as() + daysLeft + Strings.aT());
                }
            }

            return (true, Strings.at());
        }

        /// <summary>
        /// Asks the server for a license for this machine without a key. An optional outer wrapper
        /// is unwrapped and unescaped. The raw text is returned for the caller to save, since
        /// nothing is saved here, and exceptions from PostJson reach the caller.
        /// </summary>
        public static (bool exists, License info, string raw) RequestTrialLicense()
        {
            string machineId = MachineFingerprint();
            string requestId = Guid.NewGuid().ToString(Strings.aK());
            string payload = PayloadCodec.BuildPayload(new Dictionary<string, string>
            {
                [Strings.Z()] = machineId,
                [Strings.ak()] = Environment.MachineName,
                [Strings.aB()] = requestId,
                [Strings.z()] = Strings.b()
            });

            string response = PostJson(Strings.aU(), payload);
            string inner = PayloadCodec.ExtractValue(response, Strings.V());

            if (inner != null)
            {
                inner = inner.Replace(Strings.v(), Strings.W()).Replace(Strings.w(), Strings.X());
            }

            License license = ParseLicense(inner ?? response);
            return (license != null, license, inner ?? response);
        }

        /// <summary>
        /// Same flow as RequestTrialLicense against a different endpoint, and the request omits the
        /// product field.
        /// </summary>
        public static (bool success, License info, string raw) RequestDemoLicense()
        {
            string machineId = MachineFingerprint();
            string requestId = Guid.NewGuid().ToString(Strings.aK());
            string payload = PayloadCodec.BuildPayload(new Dictionary<string, string>
            {
                [Strings.Z()] = machineId,
                [Strings.ak()] = Environment.MachineName,
                [Strings.aB()] = requestId
            });

            string response = PostJson(Strings.au(), payload);
            string inner = PayloadCodec.ExtractValue(response, Strings.V());

            if (inner != null)
            {
                inner = inner.Replace(Strings.v(), Strings.W()).Replace(Strings.w(), Strings.X());
            }

            License license = ParseLicense(inner ?? response);
            return (license != null, license, inner ?? response);
        }
    }
}
