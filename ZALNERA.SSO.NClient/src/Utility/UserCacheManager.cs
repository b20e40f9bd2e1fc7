/*
 * Keeps authentication tokens per session ID in one process-wide ConcurrentDictionary shared by
 * all requests.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using ZALNERA.SSO.Security;

namespace ZALNERA.SSO.Utility
{
    /// <summary>
    /// 用户令牌缓存，以会话ID为键
    /// </summary>
    public static class UserCacheManager
    {
        private static readonly ConcurrentDictionary<string, UserCacheEntity> _cache = new ConcurrentDictionary<string, UserCacheEntity>();

        /// <summary>
        /// 取得缓存的令牌，不存在时为null
        /// </summary>
        public static AuthContents Get(string sessionId)
        {
            UserCacheEntity entity;
            // A missing session gives null here, whereas GetUserEntity throws KeyNotFoundException
            // in the same case. A null sessionId makes the dictionary throw ArgumentNullException.
            return _cache.TryGetValue(sessionId, out entity) ? entity.AuthContents : null;
        }

        /// <summary>
        /// 缓存令牌
        /// </summary>
        public static void Add(string sessionId, AuthContents authContents)
        {
            // Overwrites any entry for the session with a new entity, so TokenParameters set on
            // the old entity are dropped.
            _cache[sessionId] = new UserCacheEntity { AuthContents = authContents };
        }

        /// <summary>
        /// 取得缓存项
        /// </summary>
        public static UserCacheEntity GetUserEntity(string sessionId)
        {
            return _cache[sessionId];
        }
    }

    /// <summary>
    /// 用户缓存项
    /// </summary>
    public class UserCacheEntity
    {
        public AuthContents AuthContents { get; set; }
        public NameValueCollection TokenParameters { get; set; }
    }
}
