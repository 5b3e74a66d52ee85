using log4net;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Helpers;
using PririDex.Common.Objects;
using PririDex.Infrastructure.Jwt;
using System;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Xml;

namespace PririDex.Server.WebApi.Communication
{
    using Authentication = PririDex.Common.Objects.Authentication;
    /// <summary>
    /// Looks up web users in the database and confirms them against MIROVIOSoft, which also decides
    /// whether a login or token is accepted.
    /// </summary>
    public class DatabaseCom
    {
        /// <summary>
        /// Reads username and password for a specific token
        /// </summary>
        public static bool GetUserNameAndPassword(IConfiguration configuration, string token, ref string username, ref string password)
        {
            bool bRes = false;
            string strCon = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty;
            IDbConnection? con = null;
            System.Collections.ArrayList alData = new System.Collections.ArrayList();
            try
            {
                con = ConnectionManager.CreateConnection(strCon);
                var provider = ConnectionManager.GetProvider();
                // The login and the e-mail are both compared in lower case, so the name is lowered
                // at line 37 as well. Locked users are left out, and a null lock flag counts as
                // unlocked.
                string strSQL = "SELECT * FROM \"USERS\" " +
                                "WHERE (lower(\"LOGIN\") = @user or lower(\"USER_EMAIL\") = @user)  AND (\"USER_LOCKED\" = 0 OR \"USER_LOCKED\" is null)";
                System.Collections.ArrayList _params = new System.Collections.ArrayList();
                _params.Add(ConnectionManager.CreateParameter("@user", username.ToLower()));
                alData = ConnectionManager.ReadCollection(con, provider, strSQL, _params);
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                }
                if (con != null)
                {
                    con.Dispose();
                }
            }
            // These log context values are set only after the connection is closed. They stay on
            // the thread for every later log line of this request.
            log4net.ThreadContext.Properties["dbuser"] = username;
            log4net.ThreadContext.Properties["dbname"] = ConfigureLog4Net.ExtractUser(strCon);

            // A user who is unknown or locked gets the same message.
            if (alData.Count == 0)
            {
                throw new Exception("Der Benutzer existiert nicht.");
            }
            // Only the first matching row is used. If a login and an e-mail both match, the row
            // order decides which account wins.
            System.Collections.Hashtable ht = (System.Collections.Hashtable)alData[0];
            if (ht != null)
            {
                if (ht.ContainsKey("LOGIN"))
                {
                    // The stored LOGIN replaces whatever the caller typed, for example an e-mail
                    // address. MIROVIOSoft and the ref parameter both get the real login name.
                    username = ht["LOGIN"]?.ToString() ?? username;
                }
            }

            string strXMLOut = string.Empty;
            strXMLOut = strXMLOut + @"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<Authenticate>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<UserName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(username) + "</UserName>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"</Authenticate>" + Environment.NewLine;

            string strIsPassword = string.Empty;
            // With a token, MIROVIOSoft is asked for an automatic login. Without one it is asked for
            // the user with no password check. In both cases the caller never supplies a password
            // here.
            if (!string.IsNullOrEmpty(token))
            {
                // The token is checked before MIROVIOSoft is called, so an invalid token never
                // reaches the desktop application.
                if (!TokenHelper.CheckToken(token, configuration))
                {
                    throw new Exception("Token ist ungültig.");
                }
                strXMLOut = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, strXMLOut, string.Empty, @" /User=" + WindowsCommandLine.Quote(username) + @" /AUTO_LOGIN ", token, ref strIsPassword);
            }
            else
            {
                strXMLOut = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, strXMLOut, string.Empty, @" /User=" + WindowsCommandLine.Quote(username) + @" /NoPassword", string.Empty, ref strIsPassword);
            }

            if (!string.IsNullOrWhiteSpace(strXMLOut))
            {
                // Any text that HandleXMLDocument left in strIsPassword is dropped once a reply
                // exists. Only the IsPassword node of the reply counts from here on.
                strIsPassword = string.Empty;
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(strXMLOut);
                // An error element in the reply throws before IsPassword is read. An explicit
                // MIROVIOSoft error therefore takes priority over the generic "user does not exist".
                AuthenticateError.ThrowIfPresent(xml);
                XmlNode? node = xml.SelectSingleNode("Authenticate/IsPassword");
                if (node != null)
                {
                    strIsPassword = node.InnerText;
                }
                // Any value starting with T after trimming counts as true, for example "True" or
                // "t". A missing or empty node counts as false.
                if (string.IsNullOrWhiteSpace(strIsPassword) || !strIsPassword.Trim().ToUpper().StartsWith("T"))
                {
                    throw new Exception("Der Benutzer existiert nicht.");
                }
                bRes = true;

                XmlNode? passwordNode = xml.SelectSingleNode("Authenticate/Password");
                if (passwordNode != null)
                {
                    // A password is returned only if MIROVIOSoft sends one, and it arrives Base64
                    // encoded as UTF-8. A malformed value throws FormatException even though the
                    // user was already accepted.
                    password = Encoding.UTF8.GetString(Convert.FromBase64String(passwordNode.InnerText));
                }
            }
            else
            {
                // With an empty reply, strIsPassword holds whatever message HandleXMLDocument left
                // in it, and that message is thrown unchanged.
                if (!string.IsNullOrWhiteSpace(strIsPassword))
                {
                    throw new Exception(strIsPassword);
                }
                else
                {
                    throw new Exception("Kommunikation mit MIROVIOSoft nicht möglich.");
                }
            }

            return bRes;
        }

        /// <summary>
        /// Checks if the given username and password are correct
        /// </summary>
        public static bool CheckUserNameAndPassword(IConfiguration configuration, ref string username, ref int usrId, string password, ref string token, ref string conStr, Authentication a, ref bool bResetPassword) =>
            CheckUserName(configuration, ref username, ref usrId, password, ref token, ref conStr, a, ref bResetPassword, false);

        /// <summary>
        /// Skips the MIROVIOSoft password check by sending /NOPASSWORD. The caller has to authenticate
        /// the user some other way first. tokenLifetime replaces the default token lifetime when it
        /// is given.
        /// </summary>
        public static bool CheckUserNamePasswordless(IConfiguration configuration, ref string username, ref int usrId, ref string token, ref string conStr, Authentication a, ref bool bResetPassword, TimeSpan? tokenLifetime = null) =>
            CheckUserName(configuration, ref username, ref usrId, string.Empty, ref token, ref conStr, a, ref bResetPassword, true, tokenLifetime);

        /// <summary>
        /// Shared login path. It resolves the user, builds a signed token with group claims,
        /// confirms the user with MIROVIOSoft and registers the client port. The ref parameters
        /// username, usrId, token and bResetPassword are overwritten on success. conStr is passed
        /// through and not touched here.
        /// </summary>
        private static bool CheckUserName(IConfiguration configuration, ref string username, ref int usrId, string password, ref string token, ref string conStr, Authentication a, ref bool bResetPassword, bool passwordless, TimeSpan? tokenLifetime = null)
        {

            bool bRes = false;
            bResetPassword = false;
            string strCon = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty;
            IDbConnection? con = null;
            try
            {
                con = ConnectionManager.CreateConnection(strCon);
                var provider = ConnectionManager.GetProvider();

                // If the caller carries a user claim, that user is the one logged in, which is the
                // impersonation case. The original name stays in a.Username for the MIROVIOSoft call
                // at line 224.
                if (a != null && !string.IsNullOrEmpty(a.UserClaim))
                {
                    username = a.UserClaim;
                }

                // As in GetUserNameAndPassword, LOGIN and the e-mail are both compared in lower
                // case, so the name is lowered for the query as well.
                string strSQL = "SELECT * FROM \"USERS\" " +
                                "WHERE (lower(\"LOGIN\") = @user or lower(\"USER_EMAIL\") = @user)  AND (\"USER_LOCKED\" = 0 OR \"USER_LOCKED\" is null)";
                System.Collections.ArrayList _params = new System.Collections.ArrayList();
                _params.Add(ConnectionManager.CreateParameter("@user", username.ToLower()));
                System.Collections.ArrayList alData = ConnectionManager.ReadCollection(con, provider, strSQL, _params);
                if (alData != null && alData.Count > 0)
                {
                    System.Collections.Hashtable ht = (System.Collections.Hashtable)alData[0];
                    if (ht != null)
                    {
                        if (ht.ContainsKey("LOGIN"))
                        {
                            // USER_PASSWORD only needs to exist as a column. Its value is never
                            // compared here, because MIROVIOSoft checks the password.
                            if (passwordless || ht.ContainsKey("USER_PASSWORD"))
                            {
                                if (ht.ContainsKey("OBJECT_ID"))
                                {
                                    username = ht["LOGIN"]?.ToString() ?? username;
                                    // A null OBJECT_ID becomes 0. A non-numeric value throws
                                    // FormatException.
                                    usrId = int.Parse(ht["OBJECT_ID"]?.ToString() ?? "0");
                                    string strXMLOut = string.Empty;
                                    strXMLOut = strXMLOut + @"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>" + Environment.NewLine;
                                    strXMLOut = strXMLOut + @"<Authenticate>" + Environment.NewLine;
                                    strXMLOut = strXMLOut + @"<UserName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(username) + "</UserName>" + Environment.NewLine;
                                    if (a != null && !string.IsNullOrWhiteSpace(a.Mandant))
                                    {
                                        strXMLOut = strXMLOut + @"<Params>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(a.Mandant) + "</Params>" + Environment.NewLine;
                                    }
                                    strXMLOut = strXMLOut + @"</Authenticate>" + Environment.NewLine;

                                    // Groups and the token are produced only for a positive id.
                                    // For an id of 0, MIROVIOSoft gets the incoming token unchanged.
                                    if (usrId > 0)
                                    {
                                        // Read Groups
                                        strSQL = "SELECT G.* FROM \"USER_GROUP\" L, \"AUTH_GROUPS\" G, " +
                                                 "\"USERS\" U " +
                                                 "WHERE L.\"USR_OBJECT_ID\" = U.\"OBJECT_ID\" " +
                                                 "AND L.\"GRP_OBJECT_ID\" = G.\"OBJECT_ID\" " +
                                                 "AND U.\"OBJECT_ID\" = @1";
                                        _params = new System.Collections.ArrayList();
                                        _params.Add(ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", usrId));
                                        alData = ConnectionManager.ReadCollection(con, provider, strSQL, _params);

                                        // save token
                                        var claims = new System.Collections.Generic.List<Claim>();
                                        claims.Add(new Claim(JwtRegisteredClaimNames.UniqueName, username));
                                        claims.Add(new Claim(JwtRegisteredClaimNames.NameId, usrId.ToString()));
                                        // The incoming token is embedded as the serverToken claim
                                        // before token is overwritten with the new one.
                                        claims.Add(new Claim("serverToken", token));
                                        for (int i = 0; i < alData.Count; ++i)
                                        {
                                            System.Collections.Hashtable ht1 = (System.Collections.Hashtable)alData[i];
                                            if (ht1 != null)
                                            {
                                                if (ht1.ContainsKey("OBJECT_ID"))
                                                {
                                                    if (ht1.ContainsKey("GROUP_NAME"))
                                                    {
                                                        // The claim value is "<OBJECT_ID>#<GROUP_NAME>", for
                                                        // example "12#Admins". Rows without either column
                                                        // add no claim.
                                                        string strClaim = ht1["OBJECT_ID"]?.ToString() + "#" + ht1["GROUP_NAME"]?.ToString();
                                                        claims.Add(new Claim("seltavanGroup", strClaim));
                                                    }
                                                }
                                            }
                                        }
                                        // The new token is created before MIROVIOSoft is asked,
                                        // because MIROVIOSoft and the client registration at line 261
                                        // need this token. A rejected login still leaves token
                                        // overwritten.
                                        token = tokenLifetime is { } lifetime
                                            ? TokenHelper.GenerateToken(claims.ToArray(), configuration, lifetime)
                                            : TokenHelper.GenerateToken(claims.ToArray(), configuration);
                                    }

                                    string strIsPassword = string.Empty;
                                    string strXMLRes = string.Empty;
                                    if (passwordless)
                                    {
                                        strXMLRes = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, strXMLOut, string.Empty, CreateLegacyAuthenticationArguments(username, password, true), token, ref strIsPassword);
                                    }
                                    else if (a != null && !string.IsNullOrEmpty(a.UserClaim) && !string.IsNullOrEmpty(a.Username))
                                    {
                                        strXMLRes = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, strXMLOut, string.Empty, CreateLegacyImpersonationArguments(a.Username, password, a.UserClaim), token, ref strIsPassword);
                                        // After a successful impersonation call, a.Username is
                                        // switched to the impersonated user. Callers then see the
                                        // claimed identity.
                                        a.Username = a.UserClaim;
                                    }
                                    else if (!ClientCom.TryPasswordLoginOnStandby(LogManager.GetLogger("HandleXMLDocument"), configuration, strXMLOut, username, password, token, out strXMLRes))
                                    {
                                        strXMLRes = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, strXMLOut, string.Empty, CreateLegacyAuthenticationArguments(username, password, false), token, ref strIsPassword);
                                    }

                                    bool ok = false;
                                    if (!string.IsNullOrWhiteSpace(strXMLRes))
                                    {
                                        strIsPassword = string.Empty;
                                        XmlDocument xml = new XmlDocument();
                                        xml.LoadXml(strXMLRes);
                                        XmlNode? node = xml.SelectSingleNode("Authenticate/IsPassword");
                                        if (node != null)
                                        {
                                            strIsPassword = node.InnerText;
                                        }
                                        // Here IsPassword is read before the error check, the
                                        // opposite order to GetUserNameAndPassword. The outcome is
                                        // the same, because ThrowIfPresent throws before
                                        // IsPassword is used.
                                        AuthenticateError.ThrowIfPresent(xml);
                                        if (string.IsNullOrWhiteSpace(strIsPassword) || !strIsPassword.Trim().ToUpper().StartsWith("T"))
                                        {
                                            throw new Exception("Das Passwort ist falsch.");
                                        }
                                        bRes = true;

                                        // register client port
                                        XmlNode? portNode = xml.SelectSingleNode("Authenticate/Port");
                                        if (portNode != null)
                                        {
                                            int clientPortNumber = 0;
                                            // A port that is missing, not numeric or 0 or less
                                            // means no client handler is registered.
                                            if (!int.TryParse(portNode.InnerText, out clientPortNumber))
                                            {
                                                clientPortNumber = 0;
                                            }
                                            if (clientPortNumber > 0)
                                            {
                                                // For a passwordless login the handler gets an empty
                                                // password, because none is known.
                                                ClientCom.RegisterClientHandler(clientPortNumber, token, username, passwordless ? string.Empty : password);
                                            }
                                        }

                                        XmlNode? nPasswordExpired = xml.SelectSingleNode("Authenticate/PasswordExpired");
                                        if (nPasswordExpired != null)
                                        {
                                            // The password-expired flag is only set here. A login
                                            // with an expired password still succeeds, and the
                                            // caller must force the reset.
                                            if (nPasswordExpired.InnerText.ToUpper().StartsWith("T"))
                                            {
                                                bResetPassword = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrWhiteSpace(strIsPassword))
                                        {
                                            throw new Exception(strIsPassword);
                                        }
                                        else
                                        {
                                            throw new Exception("Kommunikation mit MIROVIOSoft nicht möglich.");
                                        }
                                    }
                                }
                                else
                                {
                                    // These four branches report the same message whether the user
                                    // id, the password column, LOGIN or the row itself is missing.
                                    throw new Exception("Passwort ist ungültig und muss für den Benutzer gesetzt sein.");
                                }
                            }
                            else
                            {
                                throw new Exception("Passwort ist ungültig und muss für den Benutzer gesetzt sein.");
                            }
                        }
                        else
                        {
                            throw new Exception("Passwort ist ungültig und muss für den Benutzer gesetzt sein.");
                        }
                    }
                    else
                    {
                        throw new Exception("Passwort ist ungültig und muss für den Benutzer gesetzt sein.");
                    }
                }
                else
                {
                    throw new Exception("Benutzername falsch.");
                }
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                }
                if (con != null)
                {
                    con.Dispose();
                }
            }
            return bRes;
        }

        /// <summary>
        /// Builds the MIROVIOSoft command line. Each value is quoted so that spaces or quotes in a
        /// name or password cannot split it into extra switches.
        /// </summary>
        internal static string CreateLegacyAuthenticationArguments(string username, string password, bool passwordless)
        {
            if (!passwordless)
            {
                return @" /User=" + WindowsCommandLine.Quote(username) + @" /Password=" + WindowsCommandLine.Quote(password);
            }

            return @" /User=" + WindowsCommandLine.Quote(username) + @" /NOPASSWORD";
        }

        /// <summary>
        /// The credentials passed are those of the user who is logged in. /ImpUser names the
        /// account whose identity that user takes on.
        /// </summary>
        internal static string CreateLegacyImpersonationArguments(string username, string password, string impersonatedUser)
        {
            return @" /User=" + WindowsCommandLine.Quote(username) + @" /Password=" + WindowsCommandLine.Quote(password) + @" /ImpUser=" + WindowsCommandLine.Quote(impersonatedUser);
        }
    }
}
