/*
 * Ties a software license to the current machine by reading hardware identifiers through WMI and
 * checking them against zipped XML license files. The constructor, or CheckLicense for each *.lic
 * file, unzips a MyLicense.xml entry with the class password into MyLicenseMainElm. Later checks
 * all read that shared element. GetCurPcID builds the machine key from a numeric CPU code plus the
 * first disk serial, and GetValicLicElementList keeps the matching MachineID entries that have not
 * yet passed their XDate. IsPassWordOk checks a separate daily numeric password that GetPassWord
 * derives from today's date.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Management;
using C_Zip;

namespace MyLic
{
    public class AppLic
    {
        /// <summary>
        /// Holds the root of the most recently unzipped license document; CheckLicense overwrites
        /// it for each file it tries, so the validity checks always read the last loaded file.
        /// </summary>
        XElement MyLicenseMainElm;
        private ZipClass Zip = new ZipClass();
        /// <summary>
        /// Set only after the constructor check passes, then reused as the archive password for
        /// every unzip.
        /// </summary>
        private string pass = "";

        public AppLic(string Pass,string MyLicensePath)
        {
            // Construction fails unless the caller passes the expected class password, so no
            // instance exists without it.
            if (Pass != "<class-password>")
            {
                throw new System.Exception("Class password not correct!");
            }
            this.pass = Pass;
            // An empty path skips loading and leaves MyLicenseMainElm null; GetValicLicElementList
            // and IsCPU_ID_And_XDate_OK need CheckLicense to run first in that case.
            if (MyLicensePath != "")
            {
                MyLicenseMainElm = ZipClass.UnZipFileToXElement("MyLicense.xml", MyLicensePath, pass);

            }
        }
        public string GetPCName()
        {
            return System.Environment.MachineName;
        }
        public string GetHardiskSerial()
        {
            // Stays empty when WMI reports no disk drive.
            string hardDiskSerialNumber = "";
            ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");

            foreach (ManagementObject wmi_HD in query.Get())
            {
                // Takes only the first drive WMI enumerates; a drive with no SerialNumber makes
                // ToString throw.
                hardDiskSerialNumber = wmi_HD["SerialNumber"].ToString();

                break;
            }


            return hardDiskSerialNumber;
        }
        public string GetUsbSerial()
        {
            // Each USB drive's serial is appended after a comma, so two drives X1 and Y2 give
            // ",X1,Y2" with a leading comma, and no drives give "".
            string UsbSerial = "";
            ManagementObjectSearcher MySearcher = new ManagementObjectSearcher
                                ("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB'");
            foreach (ManagementObject drive in MySearcher.Get())
            {
                // Looks up the physical media entry whose Tag equals the drive's DeviceID, because
                // the serial is read from Win32_PhysicalMedia rather than from the drive record.
                ManagementObject MyMedia = new ManagementObject("Win32_PhysicalMedia.Tag='" + drive["DeviceID"]?.ToString() + "'");

                UsbSerial = UsbSerial + "," + MyMedia["SerialNumber"].ToString().Trim().ToUpper();
            }


            return UsbSerial;
        }
        public bool CheckUsbIdValidYN(string IdToCheck)
        {
            bool rtResult = false;
            ManagementObjectSearcher MySearcher = new ManagementObjectSearcher
                                ("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB'");
            string CurUsbSerial = "";
            string CurUsbSerialNo = "";
            foreach (ManagementObject drive in MySearcher.Get())
            {
                ManagementObject MyMedia = new ManagementObject("Win32_PhysicalMedia.Tag='" + drive["DeviceID"]?.ToString() + "'");
                CurUsbSerial = MyMedia["SerialNumber"].ToString().Trim().ToUpper();

                // The caller's ID is compared against the numeric code from ChangeSerialToNumber,
                // not against the raw serial, so IdToCheck must already be in that encoded form.
                CurUsbSerialNo = ChangeSerialToNumber(CurUsbSerial);
                if (IdToCheck.Trim().ToUpper() == CurUsbSerialNo.Trim().ToUpper())
                {
                    rtResult = true;
                    break;
                }


            }

            return rtResult;

        }
        public string GetHardiskModel()
        {
            string hardDiskModel = "";
            ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");

            foreach (ManagementObject wmi_HD in query.Get())
            {
                hardDiskModel = wmi_HD["Model"].ToString();

                break;
            }

            return hardDiskModel;
        }
        public bool IsPassWordOk(string IntPassWord)
        {

            bool result = false;
            int IntPass = -1;
            // Blank or non-integer input is rejected before any date work is done.
            if (IntPassWord.Trim() == "")
            {
                return result;
            }
            else
            {

                if (!int.TryParse(IntPassWord.Trim(), out IntPass))
                {
                    return result;
                }
            }



            // Uses the local clock, so the accepted password changes at local midnight.
            System.DateTime dateNow = System.DateTime.Now;

            int CurYYYY = dateNow.Year;
            int Curmm = dateNow.Month;
            int CurDD = dateNow.Day;

            int MyPassWord = GetPassWord(CurYYYY, Curmm, CurDD);

            if (MyPassWord == IntPass)
            {
                result = true;
            }





            return result;

        }
        /// <summary>
        /// Derives a date code in the range 1 to 1000000 by applying absolute cosine three times,
        /// first as a percentage, then as a percentage again, then scaled by a million.
        /// </summary>
        private int GetPassWord(int CurYYYY, int Curmm, int CurDD)
        {
            int rtValue = 0;
            int a = 100;
            int b = 100;


            // Month and day are weighted by 100, so month 3 and day 5 add 800 to the year before
            // the first cosine.
            int Cur_x = CurYYYY + Curmm * b + CurDD * a;

            double curResult = Cur_x;

            if (curResult < 0)
            {
                curResult = curResult * -1;
            }

            curResult = ConvertToRadians(curResult);
            curResult = System.Math.Cos(curResult);



            if (curResult < 0)
            {
                curResult = curResult * -1;
            }

            // After the absolute value, the cosine lies between 0 and 1, so the truncated
            // percentage is a whole number from 0 to 100.
            curResult = curResult * 100;

            Cur_x = (int)curResult;

            curResult = Cur_x;
            if (curResult < 0)
            {
                curResult = curResult * -1;
            }
            curResult = ConvertToRadians(curResult);
            if (curResult == 90)
            {
                curResult = curResult - 1;
            }
            else if (curResult == 0)
            {
                curResult = curResult + 1;
            }
            // Example second stage: 50 becomes about 0.8727 radians, cos is about 0.6428, and
            // times 100 truncates to 64.
            curResult = System.Math.Cos(curResult);


            if (curResult < 0)
            {
                curResult = curResult * -1;
            }

            curResult = curResult * 100;

            Cur_x = (int)curResult;



            curResult = Cur_x;
            if (curResult < 0)
            {
                curResult = curResult * -1;
            }
            curResult = ConvertToRadians(curResult);
            if (curResult == 90)
            {
                curResult = curResult - 1;
            }
            else if (curResult == 0)
            {
                curResult = curResult + 1;
            }


            curResult = System.Math.Cos(curResult);


            if (curResult < 0)
            {
                curResult = curResult * -1;
            }

            // Example last stage: 64 becomes about 1.117 radians, cos is about 0.43837, and times
            // one million truncates to 438371.
            curResult = curResult * 1000000;



            Cur_x = (int)curResult;

            curResult = Cur_x;

            // A zero result is replaced by a fixed value, so the returned code is never 0.
            if (Cur_x == 0)
            {
                Cur_x = 135346;
            }

            rtValue = Cur_x;




            return rtValue;
        }

        /// <summary>
        /// Multiplies by pi over 180, so an input of 180 gives about 3.14159.
        /// </summary>
        private double ConvertToRadians(double angle)
        {
            return 0.017453292519943295 * angle;

        }
        /// <summary>
        /// The key is the numeric CPU code followed directly by the trimmed first disk serial, with
        /// no separator, and it must match the MachineID ID attributes in the license file.
        /// </summary>
        public string GetCurPcID()
        {


            string cpuId = GetFirstCPUID();
            cpuId = cpuId.Trim();
            string pcName = GetPCName();
            pcName = pcName.Trim();
            string hardDiskSerialNumber = GetHardiskSerial();
            hardDiskSerialNumber = hardDiskSerialNumber.Trim();
            string rtResult = cpuId + hardDiskSerialNumber;

            return rtResult;


        }

        /// <summary>
        /// Tries each *.lic file in the folder in the order Directory.GetFiles returns them. The
        /// first file yielding a valid entry for AppName wins, and its first entry is returned
        /// through CurLicense.
        /// </summary>
        public bool CheckLicense(string LicFolder, string AppName, ref XElement CurLicense)
        {
            bool rtResult = false;
            string curPcNoString = GetCurPcID();

            // No matching files means the loop never runs and the method throws with the PC ID.
            string[] filePaths = Directory.GetFiles(LicFolder, "*.lic");
            foreach(string curLicPath in filePaths)
            { 
                // Replaces the shared license element, so what GetValicLicElementList reads is
                // always this file.
                MyLicenseMainElm = ZipClass.UnZipFileToXElement("MyLicense.xml", curLicPath, pass);
                // If this call throws because a file has matching but expired entries, the
                // exception leaves the loop and later files are not tried.
                List<XElement> ValicLicList = GetValicLicElementList(AppName);
                if (ValicLicList.Count > 0)
                {
                    CurLicense = ValicLicList[0];
                    rtResult = true;
                    break;
                }
                else
                {
                    rtResult = false;
                }
            }

            if (!rtResult)
            {
                // The exception message is the machine key, giving the user the value a new
                // license must contain.
                throw new System.Exception(curPcNoString);
            }


            return rtResult;
        }

        /// <summary>
        /// Returns the entries under MyAppLic/AppName that match this machine and have not expired.
        /// It returns an empty list when the app or machine has no entry, but throws with the
        /// machine key when matching entries all have expired.
        /// </summary>
        public List<XElement> GetValicLicElementList(string AppName)
        {
            string FirstCpuId = GetCurPcID();
            List<XElement> rtElmList = new List<XElement>();
            string oldestXDate = "";
            string CurOldPlugID = "";
            string CurNewPlugID = "";
            string curVersion = "";
            System.DateTime curXDateDt;
            System.DateTime curXDateDt_1mo;
            System.DateTime dateNow = System.DateTime.Now;

            // Missing MyAppLic or AppName sections return an empty list rather than throwing.
            bool isHave = MyLicenseMainElm.Elements("MyAppLic").Any();
            if (!isHave)
            {
                return rtElmList;
            }
            bool isAppHave = MyLicenseMainElm.Element("MyAppLic").Elements(AppName).Any();
            if (!isAppHave)
            {
                return rtElmList;
            }

            List<XElement> MyAppList = new List<XElement>();


            if (CurOldPlugID != "" && CurNewPlugID == "" || CurOldPlugID != "" && CurNewPlugID != "")
            {
                var tmpFilter = MyLicenseMainElm.Element("MyAppLic").Element(AppName).Elements("Donggle").Where(Elm => Elm.Attribute("OldID").Value.Trim().ToUpper() == CurOldPlugID);
                if (tmpFilter.Count() != 0)
                {
                    foreach (XElement Elm in tmpFilter)
                    {
                        if (Elm.Attribute("OldID").Value.ToUpper().Trim() == CurOldPlugID.ToUpper().Trim())
                        {
                            MyAppList.Add(Elm);
                        }
                    }
                }
            }
            else if (CurOldPlugID == "" && CurNewPlugID != "")
            {
                var tmpFilter = MyLicenseMainElm.Element("MyAppLic").Element(AppName).Elements("Donggle").Where(Elm => Elm.Attribute("NewID").Value.Trim().ToUpper() == CurNewPlugID);
                if (tmpFilter.Count() != 0)
                {
                    foreach (XElement Elm in tmpFilter)
                    {
                        if (Elm.Attribute("NewID").Value.ToUpper().Trim() == CurNewPlugID.ToUpper().Trim())
                        {
                            MyAppList.Add(Elm);
                        }
                    }
                }
            }
            else if (CurOldPlugID == "" && CurNewPlugID == "")
            {
                // The attribute is trimmed and uppercased before comparison, while the machine key
                // is used as built, so a key with lowercase disk serial letters cannot match.
                var tmpFilter = MyLicenseMainElm.Element("MyAppLic").Element(AppName).Elements("MachineID").Where(Elm => Elm.Attribute("ID").Value.Trim().ToUpper() == FirstCpuId);
                if (tmpFilter.Count() != 0)
                {
                    foreach (XElement Elm in tmpFilter)
                    {
                        if (Elm.Attribute("ID").Value.ToUpper().Trim() == FirstCpuId)
                        {
                            MyAppList.Add(Elm);
                        }
                    }
                }
            }

            if (MyAppList.Count == 0)
            {
                return rtElmList;
            }

            if (curVersion != "")
            {
                foreach (XElement Elm in MyAppList)
                {
                    if (Elm.Attribute("Ver").Value.ToUpper().Trim() == curVersion.ToUpper().Trim())
                    {

                        // XDate must be exactly in MM/dd/yyyy form or ParseExact throws; the
                        // parsed value is midnight at the start of that day, so the entry lapses
                        // as that day begins.
                        curXDateDt = System.DateTime.ParseExact(Elm.Attribute("XDate").Value, "MM/dd/yyyy", null);
                        curXDateDt_1mo = curXDateDt;
                        curXDateDt_1mo = curXDateDt_1mo.AddMonths(-1);
                        if (dateNow <= curXDateDt)
                        {
                            // Within one month before expiry the entry is still accepted, but a
                            // warning box is shown for each such entry.
                            if (dateNow >= curXDateDt_1mo)
                            {
                                System.Windows.Forms.MessageBox.Show("The license for this function is going to expired on \r\n" + curXDateDt.ToShortDateString() + " " + curXDateDt.ToShortTimeString() + "!\r\nPlease contact your sofware reseller!");
                            }
                            rtElmList.Add(Elm);
                            oldestXDate = curXDateDt.ToLongDateString();
                        }
                    }
                }
            }
            else
            {
                foreach (XElement Elm in MyAppList)
                {
                    curXDateDt = System.DateTime.ParseExact(Elm.Attribute("XDate").Value, "MM/dd/yyyy", null);
                    curXDateDt_1mo = curXDateDt;
                    curXDateDt_1mo = curXDateDt_1mo.AddMonths(-1);
                    if (dateNow <= curXDateDt)
                    {
                        if (dateNow >= curXDateDt_1mo)
                        {
                            System.Windows.Forms.MessageBox.Show("The license for this function is going to expired on \r\n" + curXDateDt.ToShortDateString() + " " + curXDateDt.ToShortTimeString() + "!\r\nPlease contact your sofware reseller!");
                        }
                        rtElmList.Add(Elm);
                        oldestXDate = curXDateDt.ToLongDateString();
                    }
                }
            }


            // Reached only when some entries matched the machine but none were still in date.
            if (rtElmList.Count < 1)
            {
                throw new System.Exception(FirstCpuId);
            }
            return rtElmList;
        }

        /// <summary>
        /// Checks the MyInspectInterface section against the CPU code alone, without the disk
        /// serial. It shows a message box and returns false when no matching entry is still in
        /// date.
        /// </summary>
        public bool IsCPU_ID_And_XDate_OK()
        {
            
            bool rtYN = false;

            string FirstCpuId = GetFirstCPUID();

            FirstCpuId = FirstCpuId.ToUpper();
            FirstCpuId = FirstCpuId.Trim();

            System.DateTime curXdate;
            System.DateTime curXdate_1mo;
            System.DateTime dateNow;


            dateNow = System.DateTime.Now;
            // Assumes MyAppLic and MyInspectInterface both exist; a missing section makes Element
            // return null and the chained call throws.
            IEnumerable<XElement> enuXml = MyLicenseMainElm.Element("MyAppLic").Element("MyInspectInterface").Elements("MachineID").Where(Elm => Elm.Attribute("ID").Value.Trim().ToUpper() == FirstCpuId);
            foreach (XElement Elm in enuXml)
            {
                curXdate = System.DateTime.ParseExact(Elm.Attribute("XDate").Value, "MM/dd/yyyy", null);
                curXdate_1mo = curXdate;
                curXdate_1mo = curXdate_1mo.AddMonths(-1);
                if (dateNow <= curXdate)
                {
                    if (dateNow >= curXdate_1mo)
                    {
                        System.Windows.Forms.MessageBox.Show("The license for this function is going to expired on \r\n" + curXdate.ToShortDateString() + " " + curXdate.ToShortTimeString() + "!\r\nPlease contact your sofware reseller or update online!");
                    }
                    rtYN = true;
                    break;
                }

                // A matching but expired entry keeps the result false and the loop moves on to the
                // next match.
                rtYN = false;
            }
            if (!rtYN)
            {
                System.Windows.Forms.MessageBox.Show("Invalid license, your PC ID is not valid. Please contact your software reseller!");
            }


            return rtYN;
        }
        /// <summary>
        /// Folds a serial into a decimal string. Each digit or A–F letter doubles the running total
        /// and adds its weight times five times its 1-based position. Example: "1A" gives
        /// 0+0+1×5=5, then 5+5+2×10=30, so the result is "30".
        /// </summary>
        public string ChangeSerialToNumber(string Serial)
        {
            Serial = Serial.ToUpper();
            int count = 1;
            int num = 0;
            foreach (char strS in Serial)
            {
                if (char.IsDigit(strS))
                {
                    // Because the total doubles at every counted character, long serials wrap
                    // around in the default unchecked int arithmetic and can become negative.
                    num = num + num + (int.Parse(strS.ToString()) * (count * 5));
                }
                else if (char.IsLetter(strS))
                {
                    // Letters beyond F, and characters that are neither digits nor letters, leave
                    // the total unchanged but still advance the position.
                    switch (strS.ToString())
                    {
                        case "A":
                            {
                                num = num + num + (2 * (count * 5));
                                break;
                            }
                        case "B":
                            {
                                num = num + num + (6 * (count * 5));
                                break;
                            }
                        case "C":
                            {
                                num = num + num + (4 * (count * 5));
                                break;
                            }
                        case "D":
                            {
                                num = num + num + (7 * (count * 5));
                                break;
                            }
                        case "E":
                            {
                                num = num + num + (2 * (count * 5));
                                break;
                            }
                        case "F":
                            {
                                num = num + num + (6 * (count * 5));
                                break;
                            }
                    }
                }
                count++;
            }
            // Format "0" writes the plain integer, with a minus sign if the total has wrapped
            // negative.
            Serial = num.ToString("0");
            return Serial;
        }
        public string GetFirstCPUID()
        {
            List<string> cpuList = GetCPUID();
            // Only the first processor reported is used, and an empty list throws on index 0.
            string cpuSerialNumString = cpuList[0].Trim().ToUpper();
            string rtResult = ChangeSerialToNumber(cpuSerialNumString);

            return rtResult;
        }
        public List<string> GetCPUID()
        {
            ManagementObjectSearcher cpuSearch
                = new ManagementObjectSearcher("Select * From Win32_Processor");
            ManagementObjectCollection mCollection = cpuSearch.Get();
            List<string> CPUList = new List<string>();
            const string strSproc = "ProcessorId";
            foreach (ManagementObject mobject in mCollection)
            {
                // A processor with no ProcessorId value makes ToString throw.
                CPUList.Add(mobject[strSproc].ToString());
            }

            cpuSearch.Dispose();
            cpuSearch = null;

            return CPUList;
        }
    }
}
