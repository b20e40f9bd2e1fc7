/*
 * Models a signed-on user as an IIdentity that carries a list of name/value claims. The identity
 * counts as authenticated whenever UserName is non-empty. ClaimCollection adds a by-name indexer
 * on top of List<Claim>, so callers can read one claim or replace every claim of that name in one
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace ZALNERA.SSO.Claims
{
    /// <summary>
    /// 用户身份及其声明
    /// </summary>
    public class ClaimsIdentity : IIdentity
    {
        public ClaimsIdentity()
        {
            Claims = new ClaimCollection();
        }

        public string Domain { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string RealName { get; set; }
        public DateTime LogonTime { get; set; }
        public int PasswordExpireDays { get; set; }
        public ClaimCollection Claims { get; private set; }

        public string Name
        {
            get { return UserName; }
        }

        public string AuthenticationType
        {
            get { return "ZALNERA.SSO"; }
        }

        public bool IsAuthenticated
        {
            get { return !string.IsNullOrEmpty(UserName); }
        }
    }

    /// <summary>
    /// 声明
    /// </summary>
    public class Claim
    {
        public string ClaimName { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// 声明集合，可按名称读写
    /// </summary>
    public class ClaimCollection : List<Claim>
    {
        /// <summary>
        /// 按名称读取声明的值（不存在时为null），写入时替换同名声明
        /// </summary>
        public string this[string claimName]
        {
            get
            {
                // Reading a missing name gives null. If a name appears more than once, only the
                // first claim's value is returned.
                Claim claim = this.FirstOrDefault(c => c.ClaimName == claimName);
                return claim == null ? null : claim.Value;
            }
            set
            {
                // Every claim of that name is removed before the new one is appended, so at most
                // one remains and it moves to the end. Writing null stores a claim that reads back
                // as null, the same as a missing name.
                RemoveAll(c => c.ClaimName == claimName);
                Add(new Claim { ClaimName = claimName, Value = value });
            }
        }
    }
}
