using System;
using System.Reflection;
using System.IO;
using System.Security;

namespace ConsoleApp1
{
    static class SecurePass
    {
        /// <summary>
        /// Copies the string's characters into a SecureString through a pinned pointer, then makes
        /// it read-only so it cannot be changed; null input throws.
        /// </summary>
        public static SecureString ConvertToSecureString(this string password)
        {
            if (password == null)
                throw new ArgumentNullException("password");

            unsafe
            {
                // Pinning stops the string from moving while the constructor reads Length
                // characters through the pointer.
                fixed (char* passwordChars = password)
                {
                    var securePassword = new SecureString(passwordChars, password.Length);
                    securePassword.MakeReadOnly();
                    return securePassword;
                }
            }
        }

    }


    class RunasCmd
    {
        static int Main(string[] args)
        {
            string strWorkPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string s = "SERVICE_ACCOUNT_PLACEHOLDER";

            string exeName = strWorkPath + "/CalronexUpdater.exe";
            Console.WriteLine("exeName = " + exeName);
            // Backslashes from the directory become forward slashes, so C:\App gives
            // C:/App/CalronexUpdater.exe.
            exeName = exeName.Replace("\\", "/");


            var securePassword = SecurePass.ConvertToSecureString(s);
            Console.WriteLine("exeName = " + exeName);
            Console.WriteLine("strWorkPath = " + strWorkPath);
            // Setting UserName and Password needs UseShellExecute false, so the updater starts
            // under that account and domain, in this assembly's directory.
            System.Diagnostics.ProcessStartInfo Info = new System.Diagnostics.ProcessStartInfo() { WorkingDirectory = strWorkPath, FileName = exeName, UserName = s, Password = securePassword, Domain = "corp.example", UseShellExecute = false };
            Console.WriteLine("write complete");
            try
            {
                // The launch is not waited on; the return is 1 if Start succeeds and 0 if it
                // throws.
                System.Diagnostics.Process.Start(Info);
                Console.WriteLine("write complete");
                return 1;
            }
            catch (Exception)
            {
                Console.WriteLine("READ complete");
                return 0;
            }
        }

    }
}
