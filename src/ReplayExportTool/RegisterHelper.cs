/*
 * Checks a registration code against this machine and returns the authorization level it grants.
 * The code string is decrypted and deserialized into RegisterCodeContent, whose RawCodeString
 * holds a JSON RawCodeInfo with a stamp time and a hardware serial. That serial must equal the
 * ProcessorId read through WMI, and levels other than Free must still be within their valid days.
 * Any failure on this path yields EAuthLevel.Unknow.
 */
using AuthorLib;
using EncryptLib;
using IVD.Auth;
using IVD.Common;
using System;
using System.Management;

namespace DraveVik.Register
{
    class RegisterHelper
    {
        private static RegisterHelper _instance;

        private RegisterHelper()
        { }

        /// <summary>
        /// Creates the single instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static RegisterHelper GetInstance()
        {
            if (_instance == null)
            {
                _instance = new RegisterHelper();
            }
            return _instance;
        }

        public EAuthLevel GetCurrentAuthLevel(string encryptRegCode)
        {
            if (string.IsNullOrEmpty(encryptRegCode))
            {
                return EAuthLevel.Unknow;
            }

            // An exception from decryption, JSON parsing or the WMI query lands in the catch and
            // returns Unknow rather than propagating.
            try
            {
                RegisterCodeContent content = _createRegCodeContent(encryptRegCode);

                RawCodeInfo rawCodeInfo = AuthorLib.JsonHelper.DeserializeJsonToObject<RawCodeInfo>(content.RawCodeString);
                string serialNumber = _getHarewareSN();
                if (rawCodeInfo.HarewareSN != serialNumber)
                {
                    return EAuthLevel.Unknow;
                }

                if (content.AuthLevel != EAuthLevel.Free)
                {
                    // Example: with a RawTime of day 0 and ValidDays of 30, the code stays valid
                    // until day 30 local time and returns Unknow after that. Free levels skip this
                    // expiry test.
                    if (rawCodeInfo.RawTime + TimeSpan.FromDays(content.ValidDays) < DateTime.Now)
                    {
                        return EAuthLevel.Unknow;
                    }
                }


                return content.AuthLevel;
            }
            catch
            {
                return EAuthLevel.Unknow;
            }
        }

        private RegisterCodeContent _createRegCodeContent(string encryptRegString)
        {
            string decryString = EncryptHelper.DecryptRegisterCode(encryptRegString);
            return AuthorLib.JsonHelper.DeserializeJsonToObject<RegisterCodeContent>(decryString);
        }

        /// <summary>
        /// 获得CPU序列号
        /// </summary>
        /// <returns></returns>
        private string _getHarewareSN()
        {
            string result = "";

            ManagementClass managementClass1 = new ManagementClass("Win32_Processor");
            ManagementObjectCollection moc1 = managementClass1.GetInstances();
            // With several processor instances, only the last ProcessorId is kept. With none, the
            // empty string is returned, which then fails the serial comparison unless the stored
            // serial is also empty.
            foreach (ManagementObject mo in moc1)
            {
                result = mo.Properties["ProcessorId"].Value.ToString();
            }

            moc1 = null;
            managementClass1 = null;
            return result;
        }
    }

    class RawCodeInfo
    {
        public DateTime RawTime { get; set; }
        public string HarewareSN { get; set; }
    }
}
