/*
 * Prints this machine's name, PC ID and USB serials through AppLic, then looks in the folder given
 * as the first argument for a licence naming the app given as the second, and prints that licence
 * or the refusal's message.
 */
using System;
using System.Xml.Linq;
using MyLic;

namespace MyLicExample
{
    class Program
    {
        // mono MyLicExample.exe <licence folder> <app name>
        static void Main(string[] args)
        {
            AppLic appLic = new AppLic("<class-password>", "");
            Console.WriteLine("PC name: " + appLic.GetPCName());
            Console.WriteLine("PC ID: " + appLic.GetCurPcID());
            Console.WriteLine("USB serials: " + appLic.GetUsbSerial());

            XElement lic = null;
            try
            {
                // Missing arguments also throw inside this try, so they reach the same catch and
                // message as a refused licence.
                appLic.CheckLicense(args[0], args[1], ref lic);
                Console.WriteLine("Licence: " + lic);
            }
            catch (Exception ex)
            {
                Console.WriteLine("No valid licence found. Send this PC ID to your software reseller: " + ex.Message);
            }
        }
    }
}
