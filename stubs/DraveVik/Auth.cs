// Stand-in for the maker's licence libraries IVD.Auth, AuthorLib and EncryptLib (not to be had),
// with only the members that RegisterHelper calls. DecryptRegisterCode throws for every code, so
// RegisterHelper.GetCurrentAuthLevel answers EAuthLevel.Unknow: this stand-in decrypts no register code
// and makes none, and MainWindow.CheckAuthority keeps its own rule: it refuses only EAuthLevel.None
// and a missing DraveVik.exe.Config.
using System;
using System.Web.Script.Serialization;

namespace IVD.Auth
{
    public enum EAuthLevel
    {
        Unknow,
        None,
        Free
    }

    public class RegisterCodeContent
    {
        public string RawCodeString { get; set; }
        public EAuthLevel AuthLevel { get; set; }
        public int ValidDays { get; set; }
    }
}

namespace AuthorLib
{
    public static class JsonHelper
    {
        public static T DeserializeJsonToObject<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }
    }
}

namespace EncryptLib
{
    public static class EncryptHelper
    {
        public static string DecryptRegisterCode(string encryptRegisterCode)
        {
            throw new InvalidOperationException("The register code can't be decrypted: EncryptLib is not installed.");
        }
    }
}
