/*
 * Reads the auth cookies of the current request, decrypts their token and parses the result as a
 * query string into name/value pairs.
 */
using System.Web;
using System.Collections.Specialized;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Security;


namespace ZALNERA.SSO.Service
{
    public class DecryptCookies
    {
        public static NameValueCollection GetCookieCollection()
        {
            // Stays null when the request lacks any of the required auth cookies. AuthNum is
            // passed as the second decryption argument alongside the full cookie contents.
            NameValueCollection rSet = null;
            AuthContents authContents = HttpCookieHelper.GetAuthContentsFromCookie();
            if (authContents != null)
            {
                AuthTokenFacade authTokenFacade = new AuthTokenFacade();
                string secCoding = authTokenFacade.Decrypt(authContents, authContents.AuthNum);
                rSet = QueryStringHelper.FromUrl(secCoding); 
            }
            return rSet;
        }
    }
}
