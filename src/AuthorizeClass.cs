/*
 * Decrypts a stored registration value and expiry date with one shared key, taking both from
 * application settings when no registration is stored, and pauses half a second when the license
 * is empty or past its expiry.
 */
using System;
using System.Configuration;
using System.Threading;
namespace Service.Data {
    public class AuthorizeClass {
        public AuthorizeClass() { }
        private static string registKey = Guard.ae(-220739277);
        private static string expiresKey = Guard.ae(-220739321);
        public static string CopyInfo { get { return Guard.ae(-220739222); } }
        private static string GetRegist() { return Service.PublicClass.CommonClass.GetRegistData(registKey); }
        public static string GetExpires { get { return Service.PublicClass.CommonClass.GetRegistData(expiresKey); } }
        /// <summary>
        /// Uses the same decryption key as AuthorizeCheck, so both read the stored expiry the same
        /// way.
        /// </summary>
        public static string GetExpiresDecrypt { get { return Service.PublicClass.EncryptClass.Decrypt(Service.PublicClass.CommonClass.GetRegistData(expiresKey), Guard.ae(-220739151)); } }
        public static void AuthorizeCheck() {
            string license = string.Empty;
            // Fallback expiry that stays in effect when the decryption below fails.
            DateTime expires = Convert.ToDateTime(Guard.ae(-220739166));
            DateTime now = DateTime.Now;
            string regist = GetRegist();
            string expiresText = GetExpires;
            // Both values are replaced together, so any stored expiry is ignored when the
            // registration is empty.
            if (string.IsNullOrEmpty(regist)) { regist = ConfigurationManager.AppSettings[Guard.ae(-220739106)]; expiresText = ConfigurationManager.AppSettings[Guard.ae(-220739135)]; }
            // Any decryption or date-parse failure is swallowed, leaving license empty or expires
            // at its fallback.
            try { license = Service.PublicClass.EncryptClass.Decrypt(regist, Guard.ae(-220739151)); expires = Convert.ToDateTime(Service.PublicClass.EncryptClass.Decrypt(expiresText, Guard.ae(-220739151))); } catch { }
            // The early return skips the expiry comparison, so at most one pause happens.
            if (license.Length == 0) { Thread.Sleep(500); return; }
            if (now > expires) { Thread.Sleep(500); }
        }
    }
}
