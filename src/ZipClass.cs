/*
 * Opens the password-protected zip at ZipPath and parses its named entry as XML; the element is
 * fully loaded before both usings close the entry stream and the archive.
 */
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace C_Zip
{
    public class ZipClass
    {
        public static XElement UnZipFileToXElement(string EntryName, string ZipPath, string Pass)
        {
            using (ZipFile zipFile = new ZipFile(ZipPath))
            {
                zipFile.Password = Pass;
                using (System.IO.Stream entryStream = zipFile.GetInputStream(zipFile.GetEntry(EntryName)))
                {
                    return XElement.Load(entryStream);
                }
            }
        }
    }
}
