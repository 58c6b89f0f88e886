using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

namespace cz.belletix.ISRCorporateBase.Utils
{
    /// <summary>
    /// Application-wide cache of values loaded on demand: an entry lives for the given time from
    /// its first load, or until it is cleared. Entries are kept in the ASP.NET application cache
    /// under keys of their own prefix.
    /// </summary>
    public class AppCache
    {
        private const string mKeyPrefix = "AppCache_";

        /// <summary>
        /// Returns the cached value of the key, or loads it with aAcquire and keeps it for aTtl.
        /// </summary>
        protected static T Get<T>(string aKey, TimeSpan aTtl, Func<T> aAcquire)
        {
            object lValue = HttpRuntime.Cache.Get(mKeyPrefix + aKey);
            if (lValue == null)
            {
                lValue = aAcquire();
                if (lValue != null)
                    HttpRuntime.Cache.Insert(mKeyPrefix + aKey, lValue, null, DateTime.Now.Add(aTtl), Cache.NoSlidingExpiration);
            }
            return (T)lValue;
        }

        protected static void Clear(string aKey)
        {
            HttpRuntime.Cache.Remove(mKeyPrefix + aKey);
        }

        /// <summary>
        /// Removes every entry whose key matches the predicate.
        /// </summary>
        protected static void ClearItems(Func<string, bool> aKeyPredicate)
        {
            List<string> lKeys = new List<string>();
            foreach (DictionaryEntry lEntry in HttpRuntime.Cache)
            {
                string lKey = (string)lEntry.Key;
                if (lKey.StartsWith(mKeyPrefix) && aKeyPredicate(lKey.Substring(mKeyPrefix.Length)))
                    lKeys.Add(lKey);
            }
            foreach (string lKey in lKeys)
                HttpRuntime.Cache.Remove(lKey);
        }
    }
}
