/*
 * Caches configuration values in a NameValueCollection in front of an optional base IConfig. Get
 * fills the cache from the base on a miss, Set writes through to both, and Clear only empties the
 * cache. After a Clear, later reads fetch again from the base, or throw KeyNotFoundException when
 * there is no base.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Prisatro.Application.Config
{
    public class MemoryConfig : IConfig
    {
        private readonly IConfig baseConfig;
        private NameValueCollection configCollection;

        public MemoryConfig(IConfig baseConfig)
        {
            this.baseConfig = baseConfig;
            this.configCollection = new NameValueCollection();
        }

        public MemoryConfig()
            : this(null)
        {
        }

        public string Get(string key)
        {
            string value;

            value = this.configCollection.Get(key);
            if (value == null)
            {
                if (this.baseConfig == null)
                {
                    throw new KeyNotFoundException(key);
                }
                value = this.baseConfig.Get(key);
                if (value == null)
                {
                    throw new KeyNotFoundException();
                }
                // The value is cached after the first lookup, so a change made directly on the
                // base config is not seen until Clear.
                this.configCollection.Set(key, value);
            }
            return value;
        }

        public void Set(string key, string value)
        {
            if (this.baseConfig != null)
            {
                this.baseConfig.Set(key, value);
            }
            this.configCollection.Set(key, value);
        }

        public void Clear()
        {
            this.configCollection.Clear();
        }
    }
}
