/*
 * Validates the installed licence. It decrypts the key file, checks the host's OS caption,
 * processor IDs and host/address string against entries in that file, compares a SHA-256 hash of
 * the file's entries with the configured LICENSE, and checks a date against today. Results go to
 * the shared ConfigManager's LICENSED flag and the logger, so ValidateLicense can be called again
 * at any time, as ADService does at start and on a timer. The Get helpers query the local machine
 * through WMI and DNS on every call.
 */
using System;
using System.Linq;
using System.Net;
using System.Management;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using SyncAD.Core;

namespace SyncAD.Licensing
{
    class Licensing
    {
        private readonly ConfigManager cm;

        public Licensing(ConfigManager cm)
        {
            this.cm = cm;
        }

        public void ValidateLicense()
        {
            cm.logger.Log("DEBUG", "start ValidateLicense", 0);

            // The key file name must match the one the installer moves into the installation
            // folder.
            string keyPath = cm.INSTALLATION_PATH + "\\ADSYNC.key";

            string license = cm.OpenFileOneLine(keyPath);

            // Decrypt returns null on any decryption failure; the Split below then throws a
            // NullReferenceException, which reaches the caller.
            String licenseDecrypt = StringCipher.Decrypt(license, "YOUR_LICENSE_PASSPHRASE");

            // The decrypted text must have at least 11 lines, or indexing throws
            // IndexOutOfRangeException. Lines after the eleventh are ignored.
            string[] aux = licenseDecrypt.Split('\n');

            string LICENSE_VERSION = aux[0];
            string LICENSE_USER = aux[1];
            string LICENSE_EXPIRATION_DATE = aux[2];
            string SIGNATURE = aux[3];
            string EXTENSION_DIRECTORY = aux[4];
            string MAC = aux[5];
            string CPU = aux[6];
            string OS = aux[7];
            string OPERATION_SYSTEM = aux[8];
            string CPU_ID = aux[9];
            string IP = aux[10];

            // The entries are rejoined in this fixed order, untrimmed, with '\n' between them.
            // LICENSE must equal the hash of exactly this string, so reordering these terms
            // invalidates every existing key.
            string licenseString = IP + "\n" + SIGNATURE + "\n" + CPU + "\n" + CPU_ID + "\n" + LICENSE_USER + "\n" + EXTENSION_DIRECTORY + "\n" + MAC + "\n" + LICENSE_VERSION + "\n" + OS + "\n" + OPERATION_SYSTEM + "\n" + LICENSE_EXPIRATION_DATE;

            string systemOS = GetOS();
            string systemCPU = GetCPU();
            string systemIP = GetIP();

            // Each compared entry has the form "name=value", and only the trimmed text after the
            // first '=' is compared. All three values must match, and an entry without '=' throws.
            if ((OPERATION_SYSTEM.Split('=')[1].Trim() == systemOS) && (CPU_ID.Split('=')[1].Trim() == systemCPU) && (IP.Split('=')[1].Trim() == systemIP))
            {
                // Ordinal, case-sensitive comparison against GetSHA256's lowercase hex.
                if (GetSHA256(licenseString) == cm.LICENSE)
                {
                    DateTime expirationDate = DateTime.Today;
                    string auxDate = EXTENSION_DIRECTORY.Split('=')[1].Trim();
                    // The value must look like "31/12/2030"; any other format throws
                    // FormatException.
                    DateTime licenseDate = DateTime.ParseExact(auxDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);

                    // Both dates are at midnight, so a licence dated today still passes.
                    if (licenseDate >= expirationDate)
                    {
                        cm.LICENSED = true;
                    }
                    else
                    {
                        cm.LICENSED = false;
                        cm.logger.Log("ERROR", "The license expired on " + auxDate+ ".Please get a new license at https://licencias.example", 0);
                    }
                }
                else
                {
                    cm.LICENSED = false;
                    cm.logger.Log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licencias.example", 0);
                }
            }
            else
            {
                // LICENSED is not assigned in this branch, so it keeps its previous value.
                cm.logger.Log("ERROR", "This computer is not licensed", 0);
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two per hash byte, so byte 0x0A becomes "0a".
        /// Non-ASCII characters are encoded as '?' before hashing.
        /// </summary>
        public string GetSHA256(string str)
        {
            SHA256 sha256 = SHA256.Create();
            ASCIIEncoding encoding = new ASCIIEncoding();
            StringBuilder sb = new StringBuilder();
            byte[] stream = sha256.ComputeHash(encoding.GetBytes(str));

            for (int i = 0; i < stream.Length; i++)
                sb.AppendFormat("{0:x2}", stream[i]);
            return sb.ToString();
        }

        public string GetOS()
        {
            string OS ;

            // Takes the Caption of the first operating-system instance, or "Unknown" if none is
            // returned.
            var managementObject = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();

            if(managementObject == null)
            {
                OS = "Unknown";
            }
            else
            {
                OS = managementObject.ToString();
            }

            return OS;
        }


        public string GetIP()
        {
            string hostName = Dns.GetHostName();
            string myIP = Dns.GetHostByName(hostName).AddressList[0].ToString();

            return hostName + "->" + myIP;
        }

        /// <summary>
        /// Every processor ID is followed by a comma, so two processors give "ID1,ID2,". The
        /// licence value must include that trailing comma, and an empty string results if no
        /// processor is returned.
        /// </summary>
        public string GetCPU()
        {
            string cpuInfo = "";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select ProcessorID From Win32_processor");

            foreach (ManagementObject mo in searcher.Get())
            {
                cpuInfo = cpuInfo + mo["ProcessorID"].ToString() + ",";
            }
            return cpuInfo;
        }

    }
}
