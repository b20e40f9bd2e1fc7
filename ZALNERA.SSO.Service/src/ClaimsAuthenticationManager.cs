/*
 * Decides whether a login succeeds by checking the principal's user name and password against the
 * store named by SSOSettings.Instance.UserSource. That store is Active Directory, an LDAP
 * directory, a per-user choice between the two recorded in UserAuthType rows, or the database.
 * Each branch yields a ValidateCode, an error text and a days-until-expiry figure, where -1 means
 * the source tracks no expiry. A shared tail turns a success with too few remaining days into a
 * warning, and otherwise stores the days on the identity. Any exception raised after the argument
 * checks is logged and reported as SystemError.
 */
using System;
using ZALNERA.SSO.Claims;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.LDAP;
using ZALNERA.SSO.Utility.Logging;
using ZALNERA.SSO.Management.BLL;
using ZALNERA.SSO.Management.DAL.Models;
using ZALNERA.SSO.Utility.Enumerator;
using ZALNERA.SSO.Tokens;
using System.Web;
namespace ZALNERA.SSO.Service {
    public class ClaimsAuthenticationManager {
        private readonly ILogger logger = LogManager.GetLogger(typeof (ClaimsAuthenticationManager));

        /// <summary>
        /// Authenticates the specified principal.
        /// </summary>
        /// <param name="incomingPrincipal">The principal.</param>
        /// <param name="validateCode">The validate code.</param>
        /// <returns>
        /// <c>true</c> if the principal was authenticated; otherwise <c>false</c>.
        /// </returns>
        public virtual bool Authenticate(IClaimsPrincipal incomingPrincipal, out ValidateCode validateCode) {
            // A missing principal, identity, user name or password throws before the try block, so
            // these argument exceptions reach the caller instead of becoming SystemError.
            if (incomingPrincipal == null)
                throw new ArgumentNullException("incomingPrincipal");

            if (incomingPrincipal.Identity == null)
                throw new ArgumentNullException("incomingPrincipal.Identity");
            string domain = incomingPrincipal.Identity.Domain;
            string userName = incomingPrincipal.Identity.UserName;
            string password = incomingPrincipal.Identity.Password;
            // Every path that reaches the success tail overwrites this, either from a provider's
            // out value or with -1.
            int passwordExpire = 0;

            if (string.IsNullOrEmpty(userName))
                throw new ArgumentException("incomingPrincipal.Identity.UserName");

            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("incomingPrincipal.Identity.Password");

            string error = null;

            try {
                string userSource = SSOSettings.Instance.UserSource;
                if (userSource =="AD") {
                    ActiveDirectoryConfiguration adSettings = SSOSettings.Instance.ActiveDirectorySettings;
                    LDAPMembershipProvider provider = new LDAPMembershipProvider(adSettings.Server, adSettings.Domain, adSettings.DirectoryPath, adSettings.UserName, adSettings.Password);
                    PwdRuleExceptionService pwdRuleExceptionService = new PwdRuleExceptionService();
                    // The 100-year MaxPwdAge effectively turns off expiry when the user has a
                    // type-1 entry in PwdRuleExceptionService, or when the local model source is
                    // anything other than AutoSynchronization. Only otherwise is the account
                    // policy's MaxPwdAge set before ValidateUser runs.
                    if (pwdRuleExceptionService.Exists(userName, 1) || SSOSettings.Instance.LocalModelSource != Enum.GetName(typeof(LocalModelType), LocalModelType.AutoSynchronization)) {
                        provider.MaxPwdAge = TimeSpan.FromDays(36500);//状态如果是不使用密码策略则将密码有效期设置未100年
                    } else {
                        provider.MaxPwdAge = TimeSpan.FromDays(AccountPolicyService.Instance.MaxPwdAge);
                    }
                    validateCode = provider.ValidateUser(userName, password,out passwordExpire, out error);
                } else if (userSource == "LDAP") {
                    // LDAP reports no expiry, so passwordExpire becomes -1 and the warning check
                    // below is skipped. Any code other than Success, including a missing user, is
                    // reported as a wrong user name or password.
                    if (LdapHelper.GetInstance().Authentication(SSOSettings.Instance.LdapPath, "", userName, password) == ValidateCode.Success) {
                        validateCode = ValidateCode.Success;
                        passwordExpire = -1;
                    } else {
                        validateCode = ValidateCode.UserNameOrPasswordUncorrent;
                        error = "用户名或密码错误";
                    }
                } else if (userSource == "ADorLDAP" || userSource == "LDAPtoAD") {
                    UserAuthTypeService userAuthTypeService = new UserAuthTypeService();
                    UserAuthType userAuthType = userAuthTypeService.GetModel(userName);
                    ActiveDirectoryConfiguration adSettings = SSOSettings.Instance.ActiveDirectorySettings;
                    LDAPMembershipProvider provider = new LDAPMembershipProvider(adSettings.Server, adSettings.Domain, adSettings.DirectoryPath, adSettings.UserName, adSettings.Password);
                    if (userAuthType !=null) {
                        // Set whenever the row changes, so that it is written back once, with
                        // UpdateTime, at the end.
                        bool isUpdate = false;
                        if (userAuthType.AuthType == 1) {
                            PwdRuleExceptionService pwdRuleExceptionService = new PwdRuleExceptionService();
                            if (pwdRuleExceptionService.Exists(userName, 1) || SSOSettings.Instance.LocalModelSource != Enum.GetName(typeof(LocalModelType), LocalModelType.AutoSynchronization)) {
                                provider.MaxPwdAge = TimeSpan.FromDays(36500);//状态如果是不使用密码策略则将密码有效期设置未100年
                            } else {
                                provider.MaxPwdAge = TimeSpan.FromDays(AccountPolicyService.Instance.MaxPwdAge);
                            }
                            validateCode = provider.ValidateUser(userName, password, out passwordExpire, out error);
                        }else if (userAuthType.AuthType == 2) {
                            if (LdapHelper.GetInstance().Authentication(SSOSettings.Instance.LdapPath, "", userName, password) == ValidateCode.Success) {
                                validateCode = ValidateCode.Success;
                                passwordExpire = -1;
                                if (userSource == "LDAPtoAD") {
                                    // Passes false so the copied password is not expired. On
                                    // success the row switches to AD; on failure RemarkType 1
                                    // records the migration error, but the LDAP login still
                                    // succeeds.
                                    if (ActiveDiretoryOperation.ResetADUserPassword(userName, password, false)) {
                                        userAuthType.AuthType = 1;
                                    } else {
                                        userAuthType.RemarkType = 1;
                                        userAuthType.Remark = "Ldap的密码迁移到AD出错";
                                    }
                                    isUpdate = true;
                                }
                            } else {
                                validateCode = ValidateCode.UserNameOrPasswordUncorrent;
                                error = "用户名或密码错误";
                            }
                        } else {
                            // Probing path. An LDAP success records InLDAP and AuthType 2. Any
                            // failure other than UserNotExists still shows that the account exists
                            // in LDAP, so InLDAP is set and LDAP's code is kept. Only
                            // UserNotExists is rewritten as a wrong user name or password.
                            validateCode = LdapHelper.GetInstance().Authentication(SSOSettings.Instance.LdapPath, "", userName, password);
                            if (validateCode == ValidateCode.Success) {
                                validateCode = ValidateCode.Success;
                                passwordExpire = -1;
                                userAuthType.InLDAP = true;
                                userAuthType.AuthType = 2;
                                if (userSource == "LDAPtoAD") {
                                    if (ActiveDiretoryOperation.ResetADUserPassword(userName, password, false)) {
                                        userAuthType.AuthType = 1;
                                        userAuthType.InAD = true;
                                        userAuthType.RemarkType = 0;
                                        userAuthType.Remark = "";
                                    } else {
                                        userAuthType.RemarkType = 1;
                                        userAuthType.Remark = "Ldap的密码迁移到AD出错";
                                    }
                                }
                                isUpdate = true;
                            } else if (validateCode != ValidateCode.UserNotExists) {
                                userAuthType.InLDAP = true;
                                isUpdate = true;
                            }else {
                                validateCode = ValidateCode.UserNameOrPasswordUncorrent;
                                error = "用户名或密码错误";
                            }
                            // Runs unless the LDAP step has already moved the user to AD.
                            // validateCode is overwritten only when AD succeeds, so an earlier
                            // LDAP success stands even if AD rejects the password, although error
                            // then holds AD's text. An AD success takes over with AD's expiry
                            // days.
                            if (userAuthType.AuthType != 1) {
                                int adPasswordExpire;
                                ValidateCode codeValide = provider.ValidateUser(userName, password,out adPasswordExpire, out error);
                                if (codeValide == ValidateCode.Success) {
                                    validateCode = ValidateCode.Success;
                                    passwordExpire = adPasswordExpire;
                                    userAuthType.InAD = true;
                                    userAuthType.AuthType = 1;
                                } else if (codeValide != ValidateCode.UserNotExists) {
                                    userAuthType.InAD = true;
                                }
                                isUpdate = true;
                            }
                            // True only when neither directory knew the user; RemarkType 2 flags
                            // the row.
                            if (!userAuthType.InAD && !userAuthType.InLDAP) {
                                userAuthType.RemarkType = 2;
                                userAuthType.Remark = "用户不存在于AD和LDAP";
                                isUpdate = true;
                            }
                        }
                        if (isUpdate) {
                            userAuthType.UpdateTime = DateTime.Now;
                            userAuthTypeService.Update(userAuthType);
                        }
                    } else {
                        // In these modes a user without a UserAuthType row is refused without
                        // either directory being contacted.
                        validateCode = ValidateCode.UserNotExists;
                    }
                } else {
                    logger.Debug("使用DB身份认证");
                    // Any other UserSource value, including null, falls back to the database
                    // check.
                    DBAuthenticationHelper daHelper = new DBAuthenticationHelper();
                    validateCode = daHelper.ValidateUser(userName,password,out passwordExpire,out error);
                }

                if (validateCode == ValidateCode.Success) {
                    // Expiry warning: the remaining days are reduced by
                    // AdvancePasswordWarnExpireDays, and a negative result fails the login with
                    // PasswordExpireWarn. For example, 5 days left with a 7-day advance gives -2
                    // and a warning, while 10 days left gives 3, which is the value stored on the
                    // identity. A non-empty mobileExpireTime query parameter skips the check, and
                    // the raw days are stored. Because this reads HttpContext.Current, it throws
                    // outside a web request and the login ends as SystemError.
                    if (passwordExpire != -1) {
                        HttpRequest request = HttpContext.Current.Request;
                        if (string.IsNullOrEmpty(request.QueryString["mobileExpireTime"])) {
                            passwordExpire -= SSOSettings.Instance.ActiveDirectorySettings.AdvancePasswordWarnExpireDays;
                            if (passwordExpire < 0) {
                                validateCode = ValidateCode.PasswordExpireWarn;
                                return false;
                            }
                        }
                    }

                    incomingPrincipal.Identity.PasswordExpireDays = passwordExpire;
                    return true;
                }
                // Any non-Success code returns false, with validateCode saying why.
                return false;
            } catch(System.UnauthorizedAccessException e) {
                logger.Error(
                    string.Format("{0}^登录失败(AD服务器拒绝访问)，详细：{1}", userName, e)
                );
                validateCode = ValidateCode.SystemError;
                return false;
            } catch(PasswordException e) {
                logger.Error(
                    string.Format("{0}^登录失败(密码错误，详细：{1}", userName, e)
                );
                validateCode = ValidateCode.SystemError;
                return false;
            } catch (System.Security.Authentication.AuthenticationException e) {
                logger.Error(
                    string.Format("{0}^登录失败(身份验证失败)，详细：{1}", userName, e)
                );
                validateCode = ValidateCode.SystemError;
                return false;
            } catch (System.InvalidOperationException e) {
                logger.Error(
                    string.Format("{0}^登录失败(当前调用无效)，详细：{1}", userName, e)
                );
                validateCode = ValidateCode.SystemError;
                return false;
            } catch (System.OutOfMemoryException e) {
                logger.Error(
                    string.Format("{0}^登录失败(没有足够的内存继续执行程序)，详细：{1}", userName, e)
                );
                validateCode = ValidateCode.SystemError;
                return false;
            } catch (PrincipalServerDownException e) {
                logger.Error(
                    string.Format("{0}^登录失败(无法连接AD服务器)，详细：{1}", userName, e)
                );
                validateCode = ValidateCode.SystemError;
                return false;
            } catch (PrincipalOperationException e) {
                logger.Error(
                    string.Format("{0}^登录失败(在更新AD存储区的过程中发生错误)，详细：{1}", userName, e)
                );
                validateCode = ValidateCode.SystemError;
                return false;
            } catch (Exception e) {
                logger.Error(
                    string.Format("{0}^{1}", userName, e.Message),
                    e
                );
                validateCode = ValidateCode.SystemError;
                return false;
            }
        }
    }
}
