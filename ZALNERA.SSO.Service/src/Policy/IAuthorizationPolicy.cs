using ZALNERA.SSO.Claims;

namespace ZALNERA.SSO.Policy
{
    /// <summary>
    /// 授权策略
    /// </summary>
    public interface IAuthorizationPolicy
    {
        /// <summary>
        /// 评估策略，把结果写入用户的声明
        /// </summary>
        void Evaluate(IClaimsPrincipal principal);
    }
}
