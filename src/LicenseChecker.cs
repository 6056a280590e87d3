/*
 * Performs license checks and purchases through StoreConsumableHelper and keeps the results in
 * static fields that the blocking wrapper reads back. CheckLicenseStatus initializes the store
 * helper and records launch times and counts in local settings once per process. It then
 * classifies the license from add-on licenses, activated products or purchasable products, and
 * repeats while the helper asks for its product-id JSON to be fetched again. Purchase buys an
 * entry of the list built by GetStoreProductsInfo and then re-checks the license for up to 30
 * seconds. GetTrackInfo, GetBtnTitle and InvokeProductReviewAsync derive usage data, button data
 * and the rating prompt from the cached license and stored settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Services.Store;
using Windows.Storage;

namespace ECommStoreHelperCS
{
    public class LicenseCheckResult
    {
        public bool NoResult { get; set; }
        public bool IsSubscribe { get; set; }
        public bool IsTrial { get; set; }
        public bool IsOfflineDateInvalid { get; set; }
    };

    [DataContract]
    public class VersionInfo
    {
        [DataMember(Name = "Version")]
        public string Version { get; set; }

        [DataMember(Name = "FirstRunTime")]
        public DateTimeOffset FirstRunTime { get; set; }

        [DataMember(Name = "ExpirationTime")]
        public DateTimeOffset ExpirationTime { get; set; }
    };

    class LicenseChecker
    {
        private static StoreConsumableHelper store = StoreConsumableHelper.Instance;
        /// <summary>
        /// Latest license result. CheckLicenseStatus resets it to unknown before checking, so
        /// readers see unknown while a check is in progress.
        /// </summary>
        private static ECommLicense checkResult = new ECommLicense();
        /// <summary>
        /// The day counters are filled once by AdjustSettings. GetTrackInfo fills the remaining
        /// fields on every call.
        /// </summary>
        private static TrackInfo trackInfo = new TrackInfo();
        /// <summary>
        /// Local settings persist across launches, which lets run times, launch counts and review
        /// dates survive restarts.
        /// </summary>
        private static readonly ApplicationDataContainer localData = ApplicationData.Current.LocalSettings;
        /// <summary>
        /// Written only by GetStoreProductsInfo on failure and read by GetRequestErrorCode.
        /// </summary>
        private static int requestErrorCode = 0;
        /// <summary>
        /// Limits the launch bookkeeping in AdjustSettings to the first check with a valid clock in
        /// this process, because CheckLicenseStatus can run many times.
        /// </summary>
        private static bool doOnceAdjustSettings = true;

        class LicenseCheckData
        {
            public DateTimeOffset ReceiptTime { get; set; }
            public DateTimeOffset LocalTime { get; set;	}
            public bool IsTimeSettingValid { get; set; } 
        };

        /// <summary>
        /// Both times are set to the current UTC time. TimeSpan.Days truncates toward zero, so the
        /// clock counts as valid unless it is at least one whole day behind the saved run time. For
        /// example, one hour earlier gives 0 days, which is valid, while two days earlier gives -2,
        /// which is invalid.
        /// </summary>
        static LicenseCheckData PrepareCheckData()
        {
            var data = new LicenseCheckData()
            {
                LocalTime = DateTimeOffset.UtcNow,
                ReceiptTime = DateTimeOffset.UtcNow
            };

            {
                // Check whether the time setting is valid by simply 
                // comparing the time now against the last saved one.
                data.IsTimeSettingValid = (data.LocalTime - LocalPreviousRunTime).Days >= 0;
            }

            return data;
        }

        /// <summary>
        /// Falls back to the current time when nothing is stored, so a first launch sees a zero-day
        /// gap and a valid clock.
        /// </summary>
        static DateTimeOffset LocalPreviousRunTime
        {
            get
            {
                return (localData.Values["PreviousRunTime"] as DateTimeOffset?) ?? DateTimeOffset.UtcNow;
            }

            set
            {
                localData.Values["PreviousRunTime"] = value;
            }
        }

        static DateTimeOffset LocalFirstRunTime
        {
            get
            {
                return (localData.Values["FirstRunTime"] as DateTimeOffset?) ?? DateTimeOffset.UtcNow;
            }

            set
            {
                localData.Values["FirstRunTime"] = value;
            }
        }

        /// <summary>
        /// Incrementing through this property reads the stored count and writes it back, with 0
        /// when nothing is stored yet.
        /// </summary>
        static long LocalTotalLaunchCount
        {
            get
            {
                return (localData.Values["TotalLaunchCount"] as long?) ?? 0;
            }

            set
            {
                localData.Values["TotalLaunchCount"] = value;
            }
        }

        /// <summary>
        /// The order matters. The day gaps are measured before the previous-run time is
        /// overwritten, and the first-run time is saved only while the launch count is still zero.
        /// On a first launch both gaps are 0, the first-run time is stored and the count becomes 1.
        /// </summary>
        static void AdjustSettings(LicenseCheckData data)
        {
            if (!data.IsTimeSettingValid || !doOnceAdjustSettings)
            {
                return;
            }

            trackInfo.nDaysSinceFirstLaunch = (data.LocalTime - LocalFirstRunTime).Days;
            trackInfo.nDaysSinceLastLaunch = (data.LocalTime - LocalPreviousRunTime).Days;

            LocalPreviousRunTime = data.LocalTime;
            if (LocalTotalLaunchCount == 0)
            {
                LocalFirstRunTime = data.LocalTime;
            }
            LocalTotalLaunchCount++;
            doOnceAdjustSettings = false;
        }

        /// <summary>
        /// Starts from an expired subscription and upgrades it. Owned items can make it active or
        /// mark it as a trial. With nothing owned, the license becomes unknown unless a purchasable
        /// product declares that it has no trial.
        /// </summary>
        static ECommLicense DoCheck(LicenseCheckData data)
        {
            ECommLicense license = new ECommLicense() { licType = ECommLicenseType.kECLT_Subscription, status = ECommLicenseStatus.kECLS_Expired };

            if (store.addOnLicenseList.Count > 0 || store.activatedProduct.Count > 0)
            {
                // Active status is granted only when the clock is valid. With a clock set back, an
                // owned subscription stays expired.
                if (data.IsTimeSettingValid)
                {
                    // check whether it is active, and not reach enddate
                    if (store.addOnLicenseList.Count > 0)
                    {
                        // Add-on licenses take precedence. Activated products are consulted for
                        // expiry only when there are no add-on licenses.
                        foreach (var storeLicense in store.addOnLicenseList)
                        {
                            if (storeLicense.IsActive && data.LocalTime <= storeLicense.ExpirationDate)
                            {
                                // there are unexpired subscriptions
                                license.status = ECommLicenseStatus.kECLS_Active;
                                break;
                            }
                        }
                    }
                    else
                    {
                        foreach (var product in store.activatedProduct)
                        {
                            // Only the last SKU of each product is checked, and it must carry
                            // collection data whose end date has not passed.
                            if (product.Skus.Last().CollectionData != null && data.LocalTime <= product.Skus.Last().CollectionData.EndDate)
                            {
                                // there are unexpired subscriptions
                                license.status = ECommLicenseStatus.kECLS_Active;
                                break;
                            }
                        }
                    }
                }
                // Trial detection ignores clock validity, so a trial can be reported together with
                // an expired status.
                if (store.activatedProduct.Count > 0)
                {
                    foreach (var product in store.activatedProduct)
                    {
                        if (product.IsInUserCollection && product.Skus.Last().CollectionData != null && product.Skus.Last().CollectionData.IsTrial)
                        {
                            license.licType = ECommLicenseType.kECLT_Trial;
                            break;
                        }
                    }
                }
            }
            else
            {
                // A product counts only if it has the HasTrial keyword and its extended JSON
                // contains "HasTrial":false followed by a comma. The regex ignores case, but
                // Equals compares the captured word case-sensitively, so only a lowercase false
                // matches.
                foreach (var product in store.CanBuyProduct)
                {
                    bool hasTrial = product.Keywords.Contains("HasTrial");
                    string pattern = "\"HasTrial\":([a-z]+),";
                    string hasTrialValue = Regex.Match(product.ExtendedJsonData, pattern, RegexOptions.IgnoreCase).Groups[1].Value;
                    if (hasTrial && hasTrialValue.Equals("false"))
                    {
                        return new ECommLicense() { licType = ECommLicenseType.kECLT_Subscription, status = ECommLicenseStatus.kECLS_Expired };
                    }
                }
                // Unknown means nothing is owned and no purchasable product ruled out a trial.
                license.licType = ECommLicenseType.kECLT_Unknown;
                license.status = ECommLicenseStatus.kECLS_Unknown;
            }

            return license;
        }

        /// <summary>
        /// The product list is fetched once and reused while it is non-empty. Each product yields
        /// its recurrence price and title joined by " - ", for example price P and title T give "P
        /// - T".
        /// </summary>
        public async static Task<List<string>> GetStoreProductsInfo()
        {
            List<String> promotionInfo = new List<string>();

            // use multiple product ids in one request
            if (store.productList.Count == 0)
            {
                try
                {
                    // Any exception from the fetch is recorded as a network error and returns the
                    // empty list.
                    await store.GetProductInfo();
                }
                catch
                {
                    SetRequestErrorCode((int)ECommStoreResult.kECommStoreErrorNetwork);
                    return promotionInfo;
                }

                // A fetch that succeeds but returns no products is recorded as an unknown error.
                if (store.productList.Count == 0)
                {
                    SetRequestErrorCode((int)ECommStoreResult.kECommStoreErrorUnknown);
                    return promotionInfo;
                }
            }

            foreach (var product in store.productList)
            {
                promotionInfo.Add(product.Price.FormattedRecurrencePrice + " - " + product.Title);
            }

            return promotionInfo;
        }

        public static int GetRequestErrorCode()
        {
            return requestErrorCode;
        }

        static void SetRequestErrorCode(int code)
        {
            requestErrorCode = code;
        }

        /// <summary>
        /// Any exception, including an index outside the product list, is reported as ServerError.
        /// </summary>
        public async static Task<StorePurchaseStatus> Purchase(int index, IntPtr hwnd)
        {
            try
            {
                StoreProduct product = store.productList[index];
                StorePurchaseResult purchaseResult = await store.PurchaseConsumable(product.StoreId, hwnd);
                PrepareCheckData();
                if (purchaseResult.Status == StorePurchaseStatus.Succeeded || purchaseResult.Status == StorePurchaseStatus.AlreadyPurchased)
                {
                    // After a successful or earlier purchase, the license check is repeated until
                    // the status is no longer unknown or 30000 ms of tick count have passed.
                    // Failures inside the loop are ignored, and the purchase status is returned
                    // either way.
                    int startTickCount = Environment.TickCount;
                    do
                    {
                        // when try to get license from web, use 30s time-out
                        try
                        {
                            await CheckLicenseStatus();
                        }
                        catch
                        {
                            // Do nothing
                        }
                    } while (checkResult.status == ECommLicenseStatus.kECLS_Unknown && Environment.TickCount < startTickCount + 30000);
                }
                return purchaseResult.Status;
            }
            catch
            {
                return StorePurchaseStatus.ServerError;
            }
        }

        public static ECommLicense GetLicenseInfo()
        {
            return checkResult;
        }

        /// <summary>
        /// The application name and four-part package version are always filled in. Day figures
        /// come only from an active license, using the first activated product in the user's
        /// collection that has collection data on its last SKU.
        /// </summary>
        public static TrackInfo GetTrackInfo()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            long totalDays = 0;
            long trialDaysLeft = 0;
            long currentDays = 0;

            trackInfo.szAppContext = Package.Current.DisplayName;
            trackInfo.szAppVersion = Package.Current.Id.Version.Major.ToString() + "." +
                Package.Current.Id.Version.Minor.ToString() + "." +
                Package.Current.Id.Version.Build.ToString() + "." +
                Package.Current.Id.Version.Revision.ToString();

            if (checkResult.status == ECommLicenseStatus.kECLS_Active)
            {
                foreach (var product in store.activatedProduct)
                {
                    if (product.IsInUserCollection && product.Skus.Last().CollectionData != null)
                    {
                        StoreCollectionData storeCollectionData = product.Skus.Last().CollectionData;

                        if (product.Skus.Last().CollectionData.IsTrial)
                        {
                            // For a trial, whole days are truncated. A 30-day trial checked
                            // exactly 10 days after its start gives a total of 30, 20 days left
                            // and 10 current days.
                            totalDays = (storeCollectionData.EndDate - storeCollectionData.StartDate).Days;
                            trialDaysLeft = (storeCollectionData.EndDate - now).Days;
                            currentDays = totalDays - trialDaysLeft;
                            break;
                        }
                        // A non-trial subscription reports only the days since its start, so the
                        // total and the days left stay 0.
                        currentDays = (now - storeCollectionData.StartDate).Days;
                        break;
                    }
                }
            }

            trackInfo.nTotalLaunchCount = LocalTotalLaunchCount;
            trackInfo.nTotalDays = totalDays;
            trackInfo.nTrialDaysLeft = trialDaysLeft;
            trackInfo.nDaysInCurrentState = currentDays;

            return trackInfo;
        }

        /// <summary>
        /// Each pass initializes the store helper, prepares the clock data, records the launch once
        /// and classifies the license. While the helper reports that its JSON needs another fetch
        /// and the license is not active, the cached product-id JSON is cleared and the pass
        /// repeats.
        /// </summary>
        public async static Task<ECommLicense> CheckLicenseStatus()
        {
            // do the license validation.
            // PS: this part can be changed to be done on your server side...
            checkResult = new ECommLicense() { licType = ECommLicenseType.kECLT_Unknown, status = ECommLicenseStatus.kECLS_Unknown};
            try
            {
                do
                {
                    await store.Initialize();
                    LicenseCheckData data = PrepareCheckData();
                    AdjustSettings(data);
                    checkResult = DoCheck(data);
                    if (store.NeedRetryGetJson && checkResult.status != ECommLicenseStatus.kECLS_Active)
                    {
                        StoreConsumableHelper.LocalProductIdsJson = string.Empty;
                    }
                } while(store.NeedRetryGetJson && checkResult.status != ECommLicenseStatus.kECLS_Active);
            }
            catch (WebException)
            {
                // Rethrown so that the blocking wrapper can report a network error. Other
                // exceptions yield an unknown license instead.
                throw;
            }
            catch
            {
                return new ECommLicense() { licType = ECommLicenseType.kECLT_Unknown, status = ECommLicenseStatus.kECLS_Unknown};
            }

            // A license that is not active triggers a product-info refresh, which gives
            // GetBtnTitle and Purchase a product list. A failed refresh is ignored.
            if (checkResult.status != ECommLicenseStatus.kECLS_Active)
            {
                try
                {
                    await store.GetProductInfo();
                }
                catch
                {
                    return checkResult;
                }
            }

            return checkResult;
        }

        public static void SetConfigUrl(string configUrl)
        {
            store.SetConfigUrl(configUrl);
        }

        /// <summary>
        /// Builds a tab-padded JSON-like string. Doubled braces are literal braces for
        /// String.Format, and the three placeholders are the subscription flag, the trial unit and
        /// the trial period.
        /// </summary>
        public static string GetBtnTitle(int index)
        {
            string needSubscriptionValue = "false";
            string valuePeriodUnit = "Week";
            string valuePeriod = "0";

            string btnTitleJsonFormat = "\t{{\t\t\t\t\t\t\t\t\t\t\t\t\"NeedSubscription\" : {0},\t\t\t\t\t\"Trial\" : {{\t\t\t\t\t\t\t\t\t\"TrialPeriodUnit\" : \"{1}\",\t\t\t\t\"TrialPeriod\" : {2}\t\t\t\t\t}}\t\t\t\t\t\t\t\t\t\t}}\t\t\t\t\t\t\t\t\t\t";

            // Product data is read only while the license is unknown. Otherwise the defaults
            // false, Week and 0 are returned.
            if (checkResult.status == ECommLicenseStatus.kECLS_Unknown)
            {
                // Needs GetStoreProductsInfo or a failed check to have loaded the product list,
                // and an index outside it throws here.
                StoreSubscriptionInfo storeInfo = store.productList[index].Skus.First().SubscriptionInfo;
                if( !storeInfo.HasTrialPeriod)
                {
                    needSubscriptionValue = "true";
                }
                else
                {
                    // Units other than Month are reported as Week. For example, an unknown license
                    // with a one-month trial gives NeedSubscription false, TrialPeriodUnit "Month"
                    // and TrialPeriod 1.
                    if (storeInfo.TrialPeriodUnit == StoreDurationUnit.Month)
                    {
                        valuePeriodUnit = "Month";
                    }
                    valuePeriod = Convert.ToString(storeInfo.TrialPeriod);
                }
            }
            return String.Format(btnTitleJsonFormat, needSubscriptionValue, valuePeriodUnit, valuePeriod);
        }

        /// <summary>
        /// Stores the current UTC time only if no first-open time exists, so later calls keep the
        /// original value.
        /// </summary>
        public static void RecordFirstTimeOpenApplication()
        {
            if ( !(localData.Values["FirstTimeOpenApplication"] as DateTimeOffset? ).HasValue)
            {
                localData.Values["FirstTimeOpenApplication"] = DateTimeOffset.UtcNow;
            }
        }

        /// <summary>
        /// Runs only while no review date is stored, in-app ratings are supported and the stored
        /// prompt count is below the store's limit. If the user has cancelled before, the wait is
        /// measured from that cancel date using the reprompt threshold. Otherwise it is measured
        /// from the first-open time, so RecordFirstTimeOpenApplication must have run first or
        /// firstOpenTime.Value throws.
        /// </summary>
        public async static Task InvokeProductReviewAsync()
        {
            if (!(localData.Values["LastReviewsDate"] as DateTimeOffset?).HasValue)
            {
                await store.RequestRatingsSettings();
                long? promptCount = localData.Values["RatingPromptCount"] as long?;
                long localPromptCount = promptCount ?? 0;
                if (store.isSupportRatingsInApp && localPromptCount < store.ratingPromptCount)
                {
                    DateTimeOffset checkPoint = DateTimeOffset.UtcNow;
                    DateTimeOffset? firstOpenTime = localData.Values["FirstTimeOpenApplication"] as DateTimeOffset?;
                    long promptAfterDays = store.ratingsAfterInitialAcquisition;
                    var lastCancelReviews = localData.Values["LastCancelReviewsDate"] as DateTimeOffset?;
                    if (lastCancelReviews.HasValue)
                    {
                        firstOpenTime = lastCancelReviews;
                        promptAfterDays = store.repromptAfterUserCancel;
                    }
                    var interval = checkPoint - firstOpenTime.Value;
                    // The days are truncated to whole days. With a threshold of 7, an interval of
                    // 8.5 days becomes 8 and shows the prompt, provided the platform has
                    // RequestRateAndReviewAppAsync.
                    if ((long)interval.TotalDays >= promptAfterDays && Windows.Foundation.Metadata.ApiInformation.IsMethodPresent("Windows.Services.Store.StoreContext", "RequestRateAndReviewAppAsync"))
                    {
                        await store.InvokeProductReviewAsync();
                    }
                }
            }
        }
    }
}
