/*
 * Holds the data folder paths. Unless the SOLNOTEC folder already exists, it creates that folder,
 * creating the ThirdParty parent first when needed.
 */
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFile
    {
        public const string getSOLNOTECDirectory = "/user/Data/ThirdParty/SOLNOTEC/";
        private const string getTPDirectory = "/user/Data/ThirdParty/";

        public static void checkDirectory()
        {
            DirectoryInfo dirSOLNOTEC = new DirectoryInfo(getSOLNOTECDirectory);
            if (dirSOLNOTEC.Exists) return;
            DirectoryInfo dirTP = new DirectoryInfo(getTPDirectory);
            if (!dirTP.Exists) dirTP.Create();
            if (!dirSOLNOTEC.Exists) dirSOLNOTEC.Create();
        }
    }
}
