/*
 * Carries a user name, domain name, credentials type and password bytes to the credential provider
 * under the single sign-on credentials id; the constructor only stores its arguments.
 */
namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to authenticator (credential provider): the client's credentials for single sign-on.
    /// </summary>
    public class MsgSSOnCredentials : Message
    {
        public MsgSSOnCredentials(string userName, string domainName, string credentialsType, byte[] password)
            : base(PFCMSG.PFCMSG_COM_SSON_CREDENTIALS)
        {
            UserName = userName;
            DomainName = domainName;
            CredentialsType = credentialsType;
            // The array reference is stored as given, so later changes to its bytes show in this
            // message.
            Password = password;
        }

        public string UserName { get; set; }
        public string DomainName { get; set; }
        public string CredentialsType { get; set; }
        public byte[] Password { get; set; }
    }
}
