/*
 * Keeps per-ID copies of a DataTable and its table XML in one process-wide dictionary guarded by a
 * lock. WriteCache stores a copy and purges every entry idle for more than 20 minutes. Each read
 * goes through Find, which drops the entry if it has expired and otherwise renews its last-use
 * time. ReadCache returns a fresh copy inside a new DataSet, so callers can't change the cached
 * table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Ajax;

namespace CALMENO.Utility
{
    /// <summary>
    /// Table 数据缓存：按缓存ID保存数据表和表格XML定义，20分钟未使用即过期。
    /// </summary>
    public class DataCache
    {
        private class Entry
        {
            public DataTable Data;
            public string TableXML;
            public DateTime LastUse;
        }

        /// <summary>
        /// Static, so every DataCache instance shares the same entries and the same lock.
        /// </summary>
        private static readonly Dictionary<string, Entry> _dicCache = new Dictionary<string, Entry>();
        private static readonly TimeSpan Expiration = TimeSpan.FromMinutes(20);

        /// <summary>写入缓存，成功返回""，否则返回错误信息</summary>
        public string WriteCache(DataTable dt, string strCacheID, string strTableXML)
        {
            if (string.IsNullOrEmpty(strCacheID) || dt == null)
            {
                return "缓存ID或数据为空！";
            }
            lock (_dicCache)
            {
                List<string> expired = new List<string>();
                foreach (KeyValuePair<string, Entry> kv in _dicCache)
                {
                    // A full purge happens only on writes; reads expire only the entry they look
                    // up.
                    if (DateTime.Now - kv.Value.LastUse > Expiration) expired.Add(kv.Key);
                }
                foreach (string key in expired) _dicCache.Remove(key);
                // Overwrites any entry with the same ID. Copying keeps the caller's later edits
                // out of the cache.
                _dicCache[strCacheID] = new Entry { Data = dt.Copy(), TableXML = strTableXML, LastUse = DateTime.Now };
            }
            return "";
        }

        /// <summary>读取表格XML定义，缓存不存在时返回""</summary>
        public string ReadTableXML(string strCacheID)
        {
            Entry e = Find(strCacheID);
            return e == null ? "" : e.TableXML;
        }

        /// <summary>读取缓存数据（副本）</summary>
        public DataSet ReadCache(string strCacheID, out string strError)
        {
            strError = "";
            Entry e = Find(strCacheID);
            if (e == null)
            {
                strError = "缓存不存在或已过期！";
                return null;
            }
            DataSet ds = new DataSet();
            ds.Tables.Add(e.Data.Copy());
            return ds;
        }

        /// <summary>更新缓存时间，使缓存保持有效；缓存不存在时返回 false</summary>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public bool UpdateCacheTime(string strCacheID)
        {
            // Renews the entry through Find as a side effect, so calling this keeps it alive.
            return Find(strCacheID) != null;
        }

        private static Entry Find(string strCacheID)
        {
            lock (_dicCache)
            {
                Entry e;
                // A null ID returns null here instead of reaching TryGetValue.
                if (strCacheID == null || !_dicCache.TryGetValue(strCacheID, out e)) return null;
                if (DateTime.Now - e.LastUse > Expiration)
                {
                    _dicCache.Remove(strCacheID);
                    return null;
                }
                // Every successful lookup renews the entry, so one read every 19 minutes keeps it
                // from expiring.
                e.LastUse = DateTime.Now;
                return e;
            }
        }
    }
}
