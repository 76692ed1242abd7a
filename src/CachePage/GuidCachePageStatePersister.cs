/*
 * Stores a page's view state and control state in the server cache under GUID-based keys, and
 * sends the GUID to the browser in a hidden form field so the next postback can find them. Load
 * and Save both get the GUID from GetViewStateGuidKey, which prefers a posted value that parses,
 * else the constructor's key, else a new GUID.
 */
using System;

using System.Web.UI;

using System.Web.Caching;



namespace CachePage

{

	public class GuidCachePageStatePersister : PageStatePersister

	{

        private string _pageGuidKey;

        /// <summary>
        /// Used as a sliding expiration, so each cache access renews the 40 minutes.
        /// </summary>
        System.TimeSpan limit = new System.TimeSpan(0, 40, 0);



		public GuidCachePageStatePersister(Page page, string pageGuidKey):base(page)

        {

            _pageGuidKey = pageGuidKey;

        }

		



		public override void Load()

		{

			string strGuid = GetViewStateGuidKey();

			// An expired or absent entry yields null, leaving that state empty.
			ViewState = Page.Cache.Get("ViewState_"+strGuid);

			ControlState = Page.Cache.Get("ControlState_" + strGuid);

		}



		/// <summary>Persists the control state and view state to server cache.</summary>



		public override void Save()

		{

			// When both states are null, nothing is cached and no hidden field is written.
			if (ViewState != null || ControlState != null)

			{

				if (Page.Cache != null)

				{

                    string strGuid = GetViewStateGuidKey();

					if (ViewState != null)

						Page.Cache.Insert("ViewState_" + strGuid, ViewState, null,

							Cache.NoAbsoluteExpiration, limit);



					if (ControlState != null)

						Page.Cache.Insert("ControlState_" + strGuid, ControlState, null,

							Cache.NoAbsoluteExpiration, limit);



                    // Store Guid in client

                    Page.ClientScript.RegisterHiddenField("__VIEWSTATEGUID", strGuid);									

				}

				else

					throw new InvalidOperationException(

								"Cache needed for GuidCachePageStatePersister.");



			}

		}



        private string GetViewStateGuidKey()

        {

            string key = Page.Request.Form["__VIEWSTATEGUID"];



            if (string.IsNullOrEmpty(key) || key.Length < 1)

            {

                Guid guid ;



                // A non-empty key must be in GUID format, or the Guid constructor throws
                // FormatException.
                if(_pageGuidKey!=null && _pageGuidKey!="")

                    guid = new Guid(_pageGuidKey);

                else

                    guid = Guid.NewGuid();



                return guid.ToString();



            }

            else

            {

                try

                {

                    // Parsing and reformatting normalizes the text, so a braced posted value maps
                    // to the same hyphenated cache key.
                    return new Guid(key).ToString();

                }

                catch (System.FormatException)

                {

                    // Load and Save both ask: the fresh key is kept so that the state is saved under the GUID the client gets

                    if (string.IsNullOrEmpty(_pageGuidKey))

                        _pageGuidKey = Guid.NewGuid().ToString();

                    Guid guid = new Guid(_pageGuidKey);



                    // Store Guid in client

                    Page.ClientScript.RegisterHiddenField("__VIEWSTATEGUID", guid.ToString());

                    return guid.ToString();

                }

            }

        }



    }

}
