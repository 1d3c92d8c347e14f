/*
 * Runs xUnit tests of AppLic against fixed machine data: every test first writes wmi.xml into the
 * test binary's folder, and the System.Management classes used by AppLic read that file. The data
 * has one processor, two non-USB disks and two USB sticks. WriteLic builds licence files as zips
 * protected by the class password, in new temporary folders. The tests cover identity values,
 * serial-to-number conversion, password checks, and licence lookups that refuse by throwing with
 * the PC ID as the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using MyLic;
using Xunit;

namespace MyLic.Tests
{
    // One class, so its tests run one at a time over the wmi.xml that they write.
    public class AppLicTests
    {
        /// <summary>
        /// AppLic's constructor throws unless given this password, and WriteLic encrypts licence
        /// zips with it, so AppLic can open them.
        /// </summary>
        const string ClassPass = "<class-password>";
        // ChangeSerialToNumber("1A") = "30", followed by the first disk's serial.
        const string PcId = "30WD-123";
        /// <summary>
        /// Month-first dates, as 06/30/2010 below shows; Future lies after any run day and Past
        /// before it.
        /// </summary>
        const string Future = "12/31/2099";
        const string Past = "01/01/2000";

        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public AppLicTests()
        {
            // xUnit builds a new instance for every test, so each test starts from this data.
            // USB1's padded lower-case serial lets the USB test show trimming and upper-casing.
            File.WriteAllText(Path.Combine(Dir, "wmi.xml"),
                @"<WMI>
                    <Win32_Processor ProcessorId='1a' />
                    <Win32_DiskDrive DeviceID='DISK0' Model='Model X' SerialNumber='WD-123' InterfaceType='IDE' />
                    <Win32_DiskDrive DeviceID='DISK1' Model='Second' SerialNumber='OTHER' InterfaceType='SCSI' />
                    <Win32_DiskDrive DeviceID='USB1' Model='Stick' SerialNumber='U1' InterfaceType='USB' />
                    <Win32_DiskDrive DeviceID='USB2' Model='Stick' SerialNumber='U2' InterfaceType='USB' />
                    <Win32_PhysicalMedia Tag='DISK0' SerialNumber='WD-123' />
                    <Win32_PhysicalMedia Tag='USB1' SerialNumber=' ser1 ' />
                    <Win32_PhysicalMedia Tag='USB2' SerialNumber='SER2' />
                  </WMI>");
        }

        // A .lic file as the licence tool writes it: a zip holding MyLicense.xml, protected by the class password.
        static string WriteLic(string folder, string name, string licenseXml)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            // Disposing the ZipOutputStream finishes the archive and closes the file, which must
            // happen before AppLic reads it.
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                zip.Password = ClassPass;
                zip.PutNextEntry(new ZipEntry("MyLicense.xml"));
                byte[] xml = Encoding.UTF8.GetBytes(licenseXml);
                zip.Write(xml, 0, xml.Length);
            }
            return path;
        }

        /// <summary>
        /// A new GUID folder keeps licence files from other tests or runs out of the folder that
        /// CheckLicense scans.
        /// </summary>
        static string NewFolder() => Path.Combine(Path.GetTempPath(), "MyLicTests", Guid.NewGuid().ToString());

        static AppLic Open(string licenseXml) => new AppLic(ClassPass, WriteLic(NewFolder(), "MyLicense.lic", licenseXml));

        [Fact]
        public void WrongClassPasswordIsRefused()
        {
            Exception ex = Assert.Throws<Exception>(() => new AppLic("wrong", ""));
            Assert.Equal("Class password not correct!", ex.Message);
        }

        [Fact]
        public void MachineIdentityComesFromWmi()
        {
            AppLic lic = new AppLic(ClassPass, "");
            Assert.Equal(Environment.MachineName, lic.GetPCName());
            Assert.Equal(new List<string> { "1a" }, lic.GetCPUID());
            Assert.Equal("30", lic.GetFirstCPUID());
            // The serial of DISK0, the first disk in the data, not the SCSI disk's OTHER.
            Assert.Equal("WD-123", lic.GetHardiskSerial());
            Assert.Equal("Model X", lic.GetHardiskModel());
            // PcId joins GetFirstCPUID's "30" with the disk serial "WD-123".
            Assert.Equal(PcId, lic.GetCurPcID());
        }

        [Fact]
        public void UsbSerialsAreJoinedAndAForeignIdIsRefused()
        {
            AppLic lic = new AppLic(ClassPass, "");
            // Only the two USB-interface drives are listed, each after a comma, with ' ser1 '
            // trimmed and upper-cased.
            Assert.Equal(",SER1,SER2", lic.GetUsbSerial());
            // 12345 matches neither USB serial in the data.
            Assert.False(lic.CheckUsbIdValidYN("12345"));
        }

        [Fact]
        public void SerialsTurnIntoNumbers()
        {
            AppLic lic = new AppLic(ClassPass, "");
            Assert.Equal("30", lic.ChangeSerialToNumber("12"));
            Assert.Equal("80", lic.ChangeSerialToNumber("af"));
            // Letters past F and other characters add nothing but still count a place.
            Assert.Equal("15", lic.ChangeSerialToNumber("G-1"));
            Assert.Equal("0", lic.ChangeSerialToNumber(""));
        }

        [Fact]
        public void BadPasswordsAreRefused()
        {
            AppLic lic = new AppLic(ClassPass, "");
            Assert.False(lic.IsPassWordOk(" "));
            Assert.False(lic.IsPassWordOk("abc"));
            // A day's password is never negative.
            Assert.False(lic.IsPassWordOk("-1"));
        }

        [Fact]
        public void CheckLicenseRefusesOtherAppsMachinesAndExpiredDatesWithThePcId()
        {
            string folder = NewFolder();
            // Each of these two files fails one condition: the first names another app, the second
            // another machine.
            WriteLic(folder, "app.lic", "<MyLicense><MyAppLic><OtherApp><MachineID ID='" + PcId + "' XDate='" + Future + "' /></OtherApp></MyAppLic></MyLicense>");
            WriteLic(folder, "machine.lic", "<MyLicense><MyAppLic><MyApp><MachineID ID='99' XDate='" + Future + "' /></MyApp></MyAppLic></MyLicense>");
            AppLic lic = new AppLic(ClassPass, "");
            XElement found = null;
            Assert.Equal(PcId, Assert.Throws<Exception>(() => lic.CheckLicense(folder, "MyApp", ref found)).Message);

            // Adding an expired but otherwise matching file to the same folder still gives a
            // refusal, and the ref argument stays null.
            WriteLic(folder, "expired.lic", "<MyLicense><MyAppLic><MyApp><MachineID ID='" + PcId + "' XDate='" + Past + "' /></MyApp></MyAppLic></MyLicense>");
            Assert.Equal(PcId, Assert.Throws<Exception>(() => lic.CheckLicense(folder, "MyApp", ref found)).Message);
            Assert.Null(found);
        }

        [Fact]
        public void ValidLicenceListIsEmptyWithoutEntriesAndThrowsWhenExpired()
        {
            // A licence with no entries for the app gives an empty list rather than an exception.
            Assert.Empty(Open("<MyLicense />").GetValicLicElementList("MyApp"));
            Assert.Empty(Open("<MyLicense><MyAppLic><OtherApp /></MyAppLic></MyLicense>").GetValicLicElementList("MyApp"));

            // Both entries carry past dates, so the call throws with the PC ID instead of
            // returning an empty list.
            AppLic expired = Open("<MyLicense><MyAppLic><MyApp><MachineID ID='" + PcId.ToLower() + "' XDate='" + Past + "' /><MachineID ID='" + PcId + "' XDate='06/30/2010' /></MyApp></MyAppLic></MyLicense>");
            Assert.Equal(PcId, Assert.Throws<Exception>(() => expired.GetValicLicElementList("MyApp")).Message);
        }

        [Fact]
        public void InspectInterfaceWithoutValidEntryWarnsAndRefuses()
        {
            // ID 30 is only the CPU part of the PC ID and is expired; ID 99 is in date but names
            // another machine, so no entry is valid.
            AppLic lic = Open("<MyLicense><MyAppLic><MyInspectInterface><MachineID ID='30' XDate='" + Past + "' /><MachineID ID='99' XDate='" + Future + "' /></MyInspectInterface></MyAppLic></MyLicense>");
            // The warning is modal: a timer on this thread closes it from inside its message loop.
            int closed = 0;
            // A Windows Forms timer ticks through the message loop that the modal dialog runs, so
            // Tick fires while IsCPU_ID_And_XDate_OK is blocked.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
                    {
                        // BeginInvoke queues the close, so OpenForms does not change while the
                        // foreach is enumerating it.
                        form.BeginInvoke(new Action(form.Close));
                        closed++;
                    }
                };
                timer.Start();
                Assert.False(lic.IsCPU_ID_And_XDate_OK());
            }
            // Proves the warning form was actually shown.
            Assert.True(closed > 0);
        }
    }
}
