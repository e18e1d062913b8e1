using System.Security;
using System.Xml.Serialization;

namespace SPImportHelper.Settings
{
    /// <summary>
    /// How the client context and the term web service sign in.
    /// </summary>
    public class AuthenticationSettings
    {
        public AuthenticationType AuthenticationType { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string domain { get; set; }

        /// <summary>
        /// The password as a SecureString, as Office365 credentials take it.
        /// </summary>
        [XmlIgnore]
        public SecureString securepassword
        {
            get
            {
                SecureString secure = new SecureString();
                foreach (char c in password ?? string.Empty)
                    secure.AppendChar(c);
                return secure;
            }
        }
    }
}
