/*
 * Decides per request whether a page uses the cache-backed persister instead of the default one. A
 * posted GUID field or a cached path flag decides at once; otherwise the extensions section's add
 * prefixes switch it on and its remove prefixes switch it back off.
 */
using System;


using System.Configuration;



using System.Web.Caching;

using System.Web.UI;

using System.Web.UI.Adapters;




namespace CachePage

{
    public class PageStateAdapter : PageAdapter

    {

        private string defaultGuidKey = "";



        public override PageStatePersister GetStatePersister()

        {

            if (UseCachePageAdapter())

                return new GuidCachePageStatePersister(this.Page, defaultGuidKey);

            else

                return base.GetStatePersister();

        }



        /// <summary>
        /// Only persisters created after this call receive the new key.
        /// </summary>
        public void SetDefaultGuidKey(string pageGuidKey)

        {

            defaultGuidKey = pageGuidKey;

        }

        private Boolean UseCachePageAdapter()

        {

            Boolean CachePageAdapter = false;

            String CurrentPathKey;



            // Load Form State Guid, No need to process

            if (this.Page.Request.Form["__VIEWSTATEGUID"] != null) return true;



            CurrentPathKey = this.Page.Request.AppRelativeCurrentExecutionFilePath;



            // Only positive results are cached, so paths that are not matched re-read the
            // configuration on each request.
            if (this.Page.Cache.Get(CurrentPathKey) != null)

                CachePageAdapter = true;



            else if (ConfigurationManager.GetSection("extensions") != null)

            {

                ExtensionsConfigSection Extensions = (ExtensionsConfigSection)ConfigurationManager.GetSection("extensions");



                foreach (string Path in Extensions.CachePageAdapterAddPath)

                    if (CurrentPathKey.StartsWith("~" + Path))

                    {

                        CachePageAdapter = true;

                        break;

                    }



                // Remove prefixes are checked after add prefixes, so a path in both lists ends up
                // false.
                foreach (string Path in Extensions.CachePageAdapterRemovePath)

                    if (CurrentPathKey.StartsWith("~" + Path))

                    {

                        CachePageAdapter = false;

                        break;

                    }



                // The dependency on web.config drops this flag when that file changes.
                if (CachePageAdapter)

                    this.Page.Cache.Insert(CurrentPathKey, true, new CacheDependency(this.Page.Server.MapPath("~/web.config")));

            }



            return CachePageAdapter;

        }

    }

}
