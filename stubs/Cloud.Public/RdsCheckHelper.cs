// Stand-in for the platform's Redis lock helper: there is no Redis here, so a key is locked in this
// process for ten seconds, the time the callers tell their users to wait.
using System;
using System.Collections.Generic;

namespace Cloud.Public
{
    public static class RdsCheckHelper
    {
        private static readonly Dictionary<string, DateTime> locks = new Dictionary<string, DateTime>();

        public static bool ExistsLockValue(string key)
        {
            lock (locks) return locks.TryGetValue(key, out DateTime until) && until > DateTime.Now;
        }

        public static void LockValue(string key, string value)
        {
            lock (locks) locks[key] = DateTime.Now.AddSeconds(10);
        }
    }
}
