/*
 * Wraps the Windows Store API to find which durable add-ons of this app the user owns and which
 * can still be bought, using product ids parsed from a JSON config that is cached in local
 * settings or downloaded from a configured URL. Initialize first loads those ids through
 * InitProductIds, then GetAppLicense filters the add-on licenses by them. If any license matches,
 * it queries those products into activatedProduct; otherwise it checks the user collection and,
 * when nothing is owned, fills CanBuyProduct. The shared productIds list filters every query, so
 * it must be loaded before the license and product calls. The same config also supplies
 * rating-prompt settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Services.Store;
using Windows.Storage;
using Windows.ApplicationModel;
using System.Text.RegularExpressions;
using System.Net;

namespace ECommStoreHelperCS
{
    /// <summary>
    /// Reached only through Instance. When no ids are cached, SetConfigUrl must run before
    /// Initialize, because GetWinConfigJson throws on an empty URL.
    /// </summary>
    public sealed class StoreConsumableHelper
    {
        /// <summary>
        /// LocalSettings persist between runs and hold the cached id JSON, the review dates and the
        /// prompt count.
        /// </summary>
        private static readonly ApplicationDataContainer localData = ApplicationData.Current.LocalSettings;
        private volatile static StoreConsumableHelper instance = null;

        public List<StoreProduct> productList = new List<StoreProduct>();
        public List<StoreLicense> addOnLicenseList = new List<StoreLicense>();
        /// <summary>
        /// Owned durables that match productIds, filled either from the licensed SKUs or from the
        /// user collection.
        /// </summary>
        public List<StoreProduct> activatedProduct = new List<StoreProduct>();
        /// <summary>
        /// Filled only when no owned product was found, so the UI can offer these for purchase.
        /// </summary>
        public List<StoreProduct> CanBuyProduct = new List<StoreProduct>();
        StoreContext storeContext;
        private List<string> productIds = new List<string>();
        /// <summary>
        /// Set to false when InitProductIds downloads the JSON and to true when it reuses the
        /// cached copy, so a caller can tell which source was used.
        /// </summary>
        public bool NeedRetryGetJson = true;
        string webConfigUrl = string.Empty;
        /// <summary>
        /// These four values are set by RequestRatingsSettings, with defaults of false, 365, 365
        /// and 1.
        /// </summary>
        public bool isSupportRatingsInApp;
        public long ratingsAfterInitialAcquisition;
        public long repromptAfterUserCancel;
        public long ratingPromptCount;
        public static string LocalProductIdsJson
        {
            get
            {
                // A missing key or a non-string value reads as empty, which InitProductIds treats
                // as nothing cached.
                if (localData.Values["ProductIdsJson"] as string == null)
                {
                    return string.Empty;
                }
                else
                {
                    return (string)localData.Values["ProductIdsJson"];
                }
            }
            set
            {
                localData.Values["ProductIdsJson"] = value;
            }
        }
        private StoreConsumableHelper()
        {
            storeContext = StoreContext.GetDefault();
            // Any offline license change reruns GetAppLicense so the lists follow the current
            // licenses.
            storeContext.OfflineLicensesChanged += Context_OfflineLicensesChanged;
        }
        public static StoreConsumableHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new StoreConsumableHelper(); //Singleton
                }
                return instance;
            }
        }
        /// <summary>
        /// Order matters because GetAppLicense filters by the ids loaded first. A WebException from
        /// InitProductIds is not caught here and propagates to the caller.
        /// </summary>
        public async Task<bool> Initialize()
        {
            await InitProductIds();
            return await GetAppLicense();
        }

        /// <summary>
        /// Returns false when there is no license or any step throws, and true otherwise, even if
        /// no product matched.
        /// </summary>
        public async Task<bool> GetAppLicense()
        {
            try
            {
                StoreAppLicense appLicense = await storeContext.GetAppLicenseAsync();
                if (appLicense == null)
                {
                    return false;
                }
                // Keep the add-on licenses whose product id belongs to this app.
                lock (addOnLicenseList)
                {
                    addOnLicenseList.Clear();
                    foreach (KeyValuePair<string, StoreLicense> item in appLicense.AddOnLicenses)
                    {
                        StoreLicense license = item.Value;
                        // Pulls the product id out of each license's JSON. For example, text
                        // containing "productId":"ABC123", gives ABC123. With no match the group
                        // is empty, and empty ids never enter productIds because the split removes
                        // empty entries.
                        string productIdPattern = "\"productId\":\"([a-zA-Z0-9]+)\",";
                        var match = Regex.Match(license.ExtendedJsonData, productIdPattern, RegexOptions.IgnoreCase);
                        string innerId = match.Groups[1].Value;
                        if (productIds.Contains(innerId))
                        {
                            addOnLicenseList.Add(license);
                        }
                    }
                }

                // Matching add-on licenses exist, so their store products are looked up to fill
                // activatedProduct.
                if (addOnLicenseList.Count > 0)
                {
                    try
                    {
                        await GetStoreProductsAsync();
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    // With no matching add-on license, the code falls back to the user's durable
                    // collection, and if that owns nothing it lists what can be bought.
                    var filterList = new List<string> { "Durable" };
                    var queryResult = await storeContext.GetUserCollectionAsync(filterList);
                    lock (activatedProduct)
                    {
                        foreach (var product in queryResult.Products.Values)
                        {
                            if (productIds.Contains(product.StoreId))
                            {
                                activatedProduct.Add(product);
                            }
                        }
                    }
                    if (activatedProduct.Count == 0)
                    {
                        await GetAssociatedStoreProductsAsync();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> GetAssociatedStoreProductsAsync()
        {
            // ExtendedError is rethrown, so inside GetAppLicense it ends in the outer catch and a
            // false result.
            StoreProductQueryResult queryResult = await storeContext.GetAssociatedStoreProductsAsync(new[] { "Durable" });
            if (queryResult.ExtendedError != null)
            {
                throw queryResult.ExtendedError;
            }

            lock (CanBuyProduct)
            {
                CanBuyProduct.Clear();
                foreach (var item in queryResult.Products.Values)
                {
                    if (productIds.Contains(item.StoreId))
                    {
                        CanBuyProduct.Add(item);
                    }
                }
            }
            return true;
        }

        public async Task<bool> GetStoreProductsAsync()
        {
            // Each license's SkuStoreId becomes the id list for the product query.
            List<string> innerIds = new List<string>();
            foreach (var license in addOnLicenseList)
            {
                innerIds.Add(license.SkuStoreId);
            }
            var queryResult = await storeContext.GetStoreProductsAsync(new[] { "Durable" }, innerIds);
            if (queryResult.ExtendedError != null)
            {
                throw queryResult.ExtendedError;
            }
            lock (activatedProduct)
            {
                activatedProduct.Clear();
                foreach (var product in queryResult.Products.Values)
                {
                    if (productIds.Contains(product.StoreId))
                    {
                        activatedProduct.Add(product);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This is an event handler, so it must be async void, and the bool from GetAppLicense is
        /// discarded.
        /// </summary>
        private async void Context_OfflineLicensesChanged(StoreContext sender, object args)
        {
            await GetAppLicense();
        }

        public async Task<bool> GetProductInfo()
        {
            // Replaces the shared context with the default one before querying.
            storeContext = StoreContext.GetDefault();

            var queryResult = await storeContext.GetAssociatedStoreProductsAsync(new[] { "Durable" });
            
            if (queryResult.ExtendedError != null)
            {
                throw queryResult.ExtendedError;
            }
            else
            {
                // The outer loop keeps productIds order and the break adds each id at most once
                // per call. For example, ids [A, B] with only B in the store results add just B.
                foreach(string productId in productIds)
                foreach (var item in queryResult.Products.Values)
                    {
                        if(productId.CompareTo(item.StoreId)==0)
                        {
                            productList.Add(item);
                            break;
                        }
                    }
            }
            
            return true;
        }
        /// <summary>
        /// Casting to IInitializeWithWindow and passing hwnd lets the desktop process own the Store
        /// purchase dialog. ExtendedError is thrown; otherwise the result's Status gives the
        /// outcome.
        /// </summary>
        public async Task<StorePurchaseResult> PurchaseConsumable(string productId, IntPtr hwnd)
        {
            ((IInitializeWithWindow)(object)storeContext).Initialize(hwnd);
            var result = await storeContext.RequestPurchaseAsync(productId);
            if (result.ExtendedError != null)
            {
                throw result.ExtendedError;
            }
            return result;
        }

        public void SetConfigUrl(string configUrl)
        {
            webConfigUrl = configUrl;
        }

        public async Task InitProductIds()
        {
            // Starts as false for the download path and is flipped to true below when the cached
            // JSON is reused.
            NeedRetryGetJson = false;
            if (string.IsNullOrWhiteSpace(StoreConsumableHelper.LocalProductIdsJson))
            {
                LocalProductIdsJson = await GetWinConfigJson();
            }
            else
            {
                NeedRetryGetJson = true;
            }

            string jsonStr = StoreConsumableHelper.LocalProductIdsJson;
            if (string.IsNullOrWhiteSpace(jsonStr))
            {
                // If both local and from web are empty, we should throw.
                throw new WebException("Internal Error");
            }

            // The pattern expects compact JSON with no whitespace, which GetWinConfigJson
            // produces. For example, {"OldAppProductIds":["A1"],"NewAppProductIds":["B2","C3"]}
            // gives newId "B2,C3" once quotes are removed, so productIds becomes [B2, C3, A1],
            // with new ids first. If the pattern does not match, both groups are empty and the
            // count check below throws.
            String theJsonRegex = "{\"OldAppProductIds\":\\[(?<oldId>(\"([\\d\\w]+)\",?)*)\\],\"NewAppProductIds\":\\[(?<newId>(\"([\\d\\w]+)\",?)*)\\]}";
            var match = Regex.Match(jsonStr, theJsonRegex, RegexOptions.IgnoreCase);
            string newProductIds = match.Groups["newId"].Value.Replace("\"", "");
            string oldProductIds = match.Groups["oldId"].Value.Replace("\"", "");

            productIds.Clear();
            productIds.AddRange(newProductIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            productIds.AddRange(oldProductIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

            if (productIds.Count == 0)
            {
                throw new WebException("Internal Error");
            }
        }
        public async Task<string> GetWinConfigJson()
        {
            if (string.IsNullOrWhiteSpace(webConfigUrl))
            {
                throw new WebException("Internal Error");
            }

            try
            {
                WebClient webClient = new WebClient();
                string configJsonStr = await webClient.DownloadStringTaskAsync(webConfigUrl);
                // Strips spaces, tabs and line breaks everywhere, including inside values, so the
                // regexes here can match the compact form. Any download failure is rethrown as a
                // plain WebException.
                return configJsonStr.Replace(" ", "").Replace("\n", "").Replace("\t", "").Replace("\r", "");
            }
            catch
            {
                throw new WebException("Network Error");
            }
        }
        /// <summary>
        /// Downloads the config again rather than reading the cache. On a network error it leaves
        /// the defaults set below in place.
        /// </summary>
        public async Task RequestRatingsSettings()
        {
            string ratingsSetting = string.Empty;
            try { ratingsSetting = await GetWinConfigJson(); }
            catch (WebException) { ratingsSetting = string.Empty; }

            isSupportRatingsInApp = false;
            ratingsAfterInitialAcquisition = 365;
            repromptAfterUserCancel = 365;
            ratingPromptCount = 1;

            if (!string.IsNullOrWhiteSpace(ratingsSetting))
            {
                // GetStringValueFromJson returns an empty string on no match, so ToLower is always
                // called on a string. For example, "SupportRatingsInApp":true yields "true".
                if (GetStringValueFromJson(ratingsSetting, "SupportRatingsInApp").ToLower().CompareTo("true") == 0)
                {
                    isSupportRatingsInApp = true;
                }

                // TryParse writes 0 to the field on failure, so the default has to be assigned
                // again.
                if (!Int64.TryParse(GetStringValueFromJson(ratingsSetting, "RatingsAfterInitialAcquisition"), out ratingsAfterInitialAcquisition))
                {
                    ratingsAfterInitialAcquisition = 365; // default value
                }

                if (!Int64.TryParse(GetStringValueFromJson(ratingsSetting, "RePromptAfterUserCancel"), out repromptAfterUserCancel))
                {
                    repromptAfterUserCancel = 365; // default value
                }

                if (!Int64.TryParse(GetStringValueFromJson(ratingsSetting, "RatingPromptCount"), out ratingPromptCount))
                {
                    ratingPromptCount = 1; // default value
                }
            }
        }
        public string GetStringValueFromJson(string jsonStr, string key)
        {
            // Values are captured only as word characters, so an unquoted number or boolean
            // matches. For example, "RatingPromptCount":3 gives "3", while a quoted "3" gives an
            // empty string and the caller's default.
            string theKeyRegex = "\"" + key + "\":(?<value>([\\w]+))";
            var match = Regex.Match(jsonStr, theKeyRegex, RegexOptions.IgnoreCase);
            return match.Groups["value"].Value;
        }

        public async Task InvokeProductReviewAsync()
        {
            try
            {
                // This local context shadows the field and is tied to the process's main window
                // for the review dialog.
                StoreContext storeContext = StoreContext.GetDefault();
                ((IInitializeWithWindow)(object)storeContext).Initialize(Process.GetCurrentProcess().MainWindowHandle);
                StoreRateAndReviewResult result = await storeContext.RequestRateAndReviewAppAsync();
                if (result.Status == StoreRateAndReviewStatus.Succeeded)
                {
                    // update localData last dismiss date
                    localData.Values["LastReviewsDate"] = DateTimeOffset.UtcNow;

                    // update the local data recording the previous user action
                    Int64? count = localData.Values["RatingPromptCount"] as Int64?;
                    // A count that is missing or stored with another type starts from 0. It is
                    // incremented after both a completed review and a cancellation, and stored as
                    // a long.
                    long promptCount = count ?? 0;
                    localData.Values["RatingPromptCount"] = promptCount + 1;
                }
                else if (result.Status == StoreRateAndReviewStatus.CanceledByUser)
                {
                    // User cancelled the review, update cancel date
                    localData.Values["LastCancelReviewsDate"] = DateTimeOffset.UtcNow;

                    // update the local data recording the previous user action
                    Int64? count = localData.Values["RatingPromptCount"] as Int64?;
                    long promptCount = count ?? 0;
                    localData.Values["RatingPromptCount"] = promptCount + 1;
                }
            }
            catch (Exception)
            {
                // RequestRateAndReviewAppAsync can throw an exception for network connection error, etc
            }
        }
    }

    /// <summary>
    /// Declares the COM interface used to hand a window handle to a WinRT object. The GUID must
    /// match the system interface for the casts above to succeed.
    /// </summary>
    [ComImport]
    [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitializeWithWindow
    {
        void Initialize(IntPtr hwnd);
    }
}
