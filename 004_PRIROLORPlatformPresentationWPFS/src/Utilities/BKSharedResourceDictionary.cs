/*
 * Shares loaded resource dictionaries by source URI through a static cache of weak references.
 * Setting Source first looks for a live dictionary already loaded from that URI and merges it
 * instead of loading again. On a miss it loads the file itself and registers itself as the cached
 * copy. ClearCache marks every live cached dictionary, and the shared dictionaries merged into it,
 * as dead and then empties the cache; after that, reads through the indexer still work but write a
 * trace line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Utilities
{
    public class BKSharedResourceDictionary : ResourceDictionary
    {
        /// <summary>
        /// Keyed by source URI; weak references let unused dictionaries be collected, which leaves
        /// entries whose Target is null.
        /// </summary>
        static Dictionary<Uri, WeakReference> m_sharedDictionaries = new Dictionary<Uri, WeakReference>();

        private bool m_isDead = false;
        private Uri _sourceUri;

        /// <summary>
        /// Declared without override, so it hides the base indexer and runs only when called
        /// through this type.
        /// </summary>
        public object this[object key]
        {
            get
            {
                if (m_isDead)
                    Trace.WriteLine(string.Format("Rc is dead. {0}", _sourceUri));
                return base[key];
            }
            set { base[key] = value; }
        }
        
        public Uri Source
        {
            get { return _sourceUri; }
            set
            {
                _sourceUri = value;
                var rc = GetResourceDictionaryFromCache(value);
                if (rc == null)
                {
                    // Drops an entry whose dictionary was collected; load errors below are only
                    // traced, so the setter does not throw.
                    m_sharedDictionaries.Remove(value);
                    try
                    {
                        base.Source = value;
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.Message);
                    }
                    // Guards Add, which throws on a key that is already present.
                    if(!m_sharedDictionaries.ContainsKey(value))
                        m_sharedDictionaries.Add(value, new WeakReference(this));
                }
                else
                {
                    MergedDictionaries.Add(rc);
                }
            }
        }

        public static void ClearCache()
        {
            foreach (Uri key in m_sharedDictionaries.Keys)
            {
                var rd = m_sharedDictionaries[key].Target as BKSharedResourceDictionary;
                if (rd != null)
                {
                    MarkAsDead(rd);
                }
            }
            m_sharedDictionaries.Clear();
        }

        private ResourceDictionary GetResourceDictionaryFromCache(Uri key)
        {
            if (m_sharedDictionaries.ContainsKey(key))
                return m_sharedDictionaries[key].Target as ResourceDictionary;
            return null;
        }

        private static void MarkAsDead(BKSharedResourceDictionary rc)
        {
            if (rc != null)
            {
                var childRDs = rc.MergedDictionaries.OfType<BKSharedResourceDictionary>();
                foreach (var childRD in childRDs)
                {
                    MarkAsDead(childRD);
                }
                rc.m_isDead = true;
            }
        }
    }
}
