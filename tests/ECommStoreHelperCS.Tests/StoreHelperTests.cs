/*
 * Checks the static ECommStoreHelperCS class against a Store catalogue, licences and local
 * settings that each test arranges first. The constructor clears the shared StoreContext, the
 * StoreConsumableHelper singleton's lists and the settings keys the library uses. It then writes a
 * config with old id 9NA and new id 9NB and points the library at it. A test then adds catalogue
 * entries and licences, runs CheckLicenseStatus, and reads results through the other calls or
 * straight from the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Windows.Services.Store;
using Windows.Storage;
using Xunit;
using Helper = ECommStoreHelperCS.ECommStoreHelperCS;

namespace ECommStoreHelperCS.Tests
{
    // The library keeps static state, so each test starts from an empty Store and empty settings;
    // xunit.runner.json runs them one at a time.
    public class StoreHelperTests
    {
        static readonly StoreContext store = StoreContext.GetDefault();
        static readonly ApplicationDataContainerSettings settings = ApplicationData.Current.LocalSettings.Values;
        static readonly string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        public StoreHelperTests()
        {
            store.Catalog.Clear();
            // Called with no arguments, this empties the licences and raises
            // OfflineLicensesChanged, so a library still listening rereads an empty set.
            store.SetAddOnLicenses();
            store.PurchaseStatus = StorePurchaseStatus.NotPurchased;
            store.RateAndReviewStatus = StoreRateAndReviewStatus.CanceledByUser;
            store.QueryError = null;
            var helper = StoreConsumableHelper.Instance;
            helper.productList.Clear();
            helper.addOnLicenseList.Clear();
            helper.activatedProduct.Clear();
            helper.CanBuyProduct.Clear();
            foreach (var key in new[] { "ProductIdsJson", "PreviousRunTime", "FirstRunTime", "TotalLaunchCount", "FirstTimeOpenApplication",
                "LastReviewsDate", "LastCancelReviewsDate", "RatingPromptCount" })
            {
                // Writing null leaves the key present with a null value, which reads the same as a
                // missing key; each write also rewrites the settings file.
                settings[key] = null;
            }
            WriteConfig("\"9NA\"", "\"9NB\"");
            Helper.SetConfigUrl(configPath);
        }

        static void WriteConfig(string oldIds, string newIds, string ratings = "")
        {
            // WriteConfig("", "\"9NA\"") writes { "ProductIds": { "OldAppProductIds": [],
            // "NewAppProductIds": ["9NA"] } }. Because ratings lands after that object inside the
            // outer braces, it must begin with a comma.
            File.WriteAllText(configPath, "{ \"ProductIds\": { \"OldAppProductIds\": [" + oldIds + "], \"NewAppProductIds\": [" + newIds + "] }" + ratings + " }");
        }

        /// <summary>
        /// The add-on is in the user's collection only when collectionData is given. The trial
        /// length is always 2 months, which is what the GetBtnTitle test expects.
        /// </summary>
        static StoreProduct AddOn(string storeId, bool hasTrialPeriod = false, StoreCollectionData collectionData = null)
        {
            var product = new StoreProduct
            {
                StoreId = storeId,
                ProductKind = "Durable",
                Title = "Plan " + storeId,
                Price = new StorePrice { FormattedRecurrencePrice = "$1/month" },
                IsInUserCollection = collectionData != null,
                Skus = new List<StoreSku>
                {
                    new StoreSku
                    {
                        CollectionData = collectionData,
                        SubscriptionInfo = new StoreSubscriptionInfo { HasTrialPeriod = hasTrialPeriod, TrialPeriod = 2, TrialPeriodUnit = StoreDurationUnit.Month },
                    },
                },
            };
            store.Catalog.Add(product);
            return product;
        }

        static StoreLicense Licence(string storeId, double daysLeft)
        {
            return new StoreLicense
            {
                SkuStoreId = storeId + "/0010",
                IsActive = true,
                ExpirationDate = DateTimeOffset.UtcNow.AddDays(daysLeft),
                ExtendedJsonData = "{\"productId\":\"" + storeId + "\",\"skuId\":\"0010\"}",
            };
        }

        /// <summary>
        /// CheckLicenseStatus always fills the out licence, so the licence is returned for
        /// inspection even when a failure is expected.
        /// </summary>
        static ECommLicense Check(ECommStoreResult expected = ECommStoreResult.kECommStoreSuccess)
        {
            ECommLicense license;
            Assert.Equal(expected, Helper.CheckLicenseStatus(out license));
            return license;
        }

        [Fact]
        public void CheckLicenseStatus_UnexpiredLicence_IsActive()
        {
            // 9NA is configured only as a new-app id, and its 30-day licence makes it an active
            // subscription.
            WriteConfig("", "\"9NA\"");
            AddOn("9NA");
            store.SetAddOnLicenses(Licence("9NA", 30));

            var license = Check();

            Assert.Equal(ECommLicenseType.kECLT_Subscription, license.licType);
            Assert.Equal(ECommLicenseStatus.kECLS_Active, license.status);
        }

        [Theory]
        [InlineData(30.0, true, "", ECommLicenseType.kECLT_Trial, ECommLicenseStatus.kECLS_Active)]
        [InlineData(-1.0, false, "", ECommLicenseType.kECLT_Subscription, ECommLicenseStatus.kECLS_Expired)]
        [InlineData(null, false, "{\"HasTrial\":false,\"Sku\":1}", ECommLicenseType.kECLT_Subscription, ECommLicenseStatus.kECLS_Expired)]
        [InlineData(null, false, "{\"HasTrial\":true,\"Sku\":1}", ECommLicenseType.kECLT_Unknown, ECommLicenseStatus.kECLS_Unknown)]
        public void CheckLicenseStatus_GivesTypeAndStatus_AndGetLicenseInfoKeepsIt(double? licenceDaysLeft, bool trialInCollection, string extendedJsonData,
            ECommLicenseType licType, ECommLicenseStatus status)
        {
            var product = AddOn("9NA", true, trialInCollection ? new StoreCollectionData { IsTrial = true, EndDate = DateTimeOffset.UtcNow.AddDays(30) } : null);
            product.Keywords = new List<string> { "HasTrial" };
            product.ExtendedJsonData = extendedJsonData;
            if (licenceDaysLeft.HasValue)
            {
                store.SetAddOnLicenses(Licence("9NA", licenceDaysLeft.Value));
            }

            var license = Check();

            Assert.Equal(licType, license.licType);
            Assert.Equal(status, license.status);
            // GetLicenseInfo gives back the same values the last check returned.
            Assert.Equal(license, Helper.GetLicenseInfo());
        }

        [Theory]
        [InlineData("", ECommStoreResult.kECommStoreErrorUnknown)]
        [InlineData("/nonexistent/config.json", ECommStoreResult.kECommStoreErrorNetwork)]
        public void CheckLicenseStatus_WithoutConfig_GivesError(string configUrl, ECommStoreResult expected)
        {
            Helper.SetConfigUrl(configUrl);

            var license = Check(expected);

            Assert.Equal(ECommLicenseStatus.kECLS_Unknown, license.status);
        }

        [Fact]
        public void SetConfigUrl_GetStoreProductsInfo_ListsTheConfiguredAddOns()
        {
            AddOn("9NA");
            AddOn("9NB");
            AddOn("9NC");
            Check();

            // 9NC is in the Store but not in the config, so it is left out. The new id 9NB comes
            // before the old id 9NA, and each entry reads "price - title".
            Assert.Equal(new[] { "$1/month - Plan 9NB", "$1/month - Plan 9NA" }, Helper.GetStoreProductsInfo());
        }

        [Fact]
        public void GetStoreProductsInfo_WhenNothingMatches_OrTheStoreFails_GivesErrorCode()
        {
            AddOn("9NC");
            Check();
            // Only 9NC exists, and the config does not name it, so the list is empty and the code
            // is -1.
            Assert.Empty(Helper.GetStoreProductsInfo());
            Assert.Equal(-1, Helper.GetRequestErrorCode());

            AddOn("9NA");
            store.QueryError = new InvalidOperationException("offline");
            Assert.Empty(Helper.GetStoreProductsInfo());
            // The query error now gives code 2 even though 9NA exists.
            Assert.Equal(2, Helper.GetRequestErrorCode());
        }

        [Fact]
        public void GetBtnTitle_TellsWhetherAnAddOnNeedsASubscription()
        {
            AddOn("9NA");
            AddOn("9NB", true);
            Check();

            // Indexes follow GetStoreProductsInfo's order, new ids first, so index 0 is 9NB, the
            // add-on with the trial, and index 1 is 9NA.
            string trial = Helper.GetBtnTitle(0).Replace("\t", "");
            string noTrial = Helper.GetBtnTitle(1).Replace("\t", "");

            Assert.Equal("{\"NeedSubscription\" : false,\"Trial\" : {\"TrialPeriodUnit\" : \"Month\",\"TrialPeriod\" : 2}}", trial);
            Assert.Contains("\"NeedSubscription\" : true", noTrial);
        }

        [Fact]
        public void Purchase_AnswersNotPurchased_UnlessPaid()
        {
            AddOn("9NB");
            Check();

            Assert.Equal((int)StorePurchaseStatus.NotPurchased, Helper.Purchase(0, IntPtr.Zero));
            // NotPurchased adds no licence, so the status stays Unknown.
            Assert.Equal(ECommLicenseStatus.kECLS_Unknown, Helper.GetLicenseInfo().status);

            // Only a forced Succeeded together with a fresh licence turns the status Active.
            store.PurchaseStatus = StorePurchaseStatus.Succeeded;
            store.SetAddOnLicenses(Licence("9NB", 30));
            Assert.Equal((int)StorePurchaseStatus.Succeeded, Helper.Purchase(0, IntPtr.Zero));
            Assert.Equal(ECommLicenseStatus.kECLS_Active, Helper.GetLicenseInfo().status);
        }

        [Fact]
        public void GetTrackInfo_CountsLaunchesAndDays()
        {
            // doOnceAdjustSettings is private and static in LicenseChecker, so reflection sets it,
            // and its value stays for the tests that follow.
            typeof(LicenseChecker).GetField("doOnceAdjustSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            var now = DateTimeOffset.UtcNow;
            settings["TotalLaunchCount"] = 4L;
            settings["FirstRunTime"] = now.AddDays(-10);
            settings["PreviousRunTime"] = now.AddDays(-3);
            AddOn("9NA", true, new StoreCollectionData { IsTrial = true, StartDate = now.AddDays(-2), EndDate = now.AddDays(28).AddHours(1) });
            store.SetAddOnLicenses(Licence("9NA", 28));
            Check();

            var track = Helper.GetTrackInfo();

            // Expected values: 4 stored launches plus this one gives 5. The first run was 10 days
            // ago and the previous run 3. The trial ran from 2 days ago to 28 days and 1 hour
            // ahead, so 30 days in all with 28 left, and the current state began 2 days ago.
            Assert.Equal(new long[] { 5, 10, 3, 30, 28, 2 }, new[] { track.nTotalLaunchCount, track.nDaysSinceFirstLaunch,
                track.nDaysSinceLastLaunch, track.nTotalDays, track.nTrialDaysLeft, track.nDaysInCurrentState });
        }

        [Fact]
        public void RecordFirstTimeOpenApplication_KeepsTheFirstDate()
        {
            Helper.RecordFirstTimeOpenApplication();
            var first = settings["FirstTimeOpenApplication"];
            // The second call leaves the stored date unchanged.
            Helper.RecordFirstTimeOpenApplication();

            Assert.IsType<DateTimeOffset>(first);
            Assert.Equal(first, settings["FirstTimeOpenApplication"]);
        }

        [Theory]
        [InlineData("true", 10, 11, null, 0, true)]
        [InlineData("false", 10, 11, null, 0, false)]
        [InlineData("true", 10, 9, null, 0, false)]
        [InlineData("true", 10, 100, 5, 1, false)]
        [InlineData("true", 60, 100, 40, 1, true)]
        [InlineData("true", 10, 100, null, 2, false)]
        public void InvokeProductReview_AsksAsTheRatingsSettingsSay(string support, int afterDays, int daysSinceFirstOpen, int? daysSinceCancel,
            long prompts, bool asked)
        {
            WriteConfig("", "\"9NA\"", ", \"SupportRatingsInApp\": " + support + ", \"RatingsAfterInitialAcquisition\": " + afterDays
                + ", \"RePromptAfterUserCancel\": 30, \"RatingPromptCount\": 2");
            settings["FirstTimeOpenApplication"] = DateTimeOffset.UtcNow.AddDays(-daysSinceFirstOpen);
            settings["LastCancelReviewsDate"] = daysSinceCancel.HasValue ? DateTimeOffset.UtcNow.AddDays(-daysSinceCancel.Value) : (DateTimeOffset?)null;
            settings["RatingPromptCount"] = prompts;

            Helper.InvokeProductReview();

            // A prompt adds one to the count, and since the Store answers CanceledByUser by
            // default, it also stamps LastCancelReviewsDate within the last minute.
            Assert.Equal(asked ? prompts + 1 : prompts, settings["RatingPromptCount"]);
            var lastCancel = (DateTimeOffset?)settings["LastCancelReviewsDate"];
            Assert.Equal(asked, lastCancel.HasValue && DateTimeOffset.UtcNow - lastCancel.Value < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void WaitWithMsgPump_ReturnsWhenTheTaskEnds_AndRethrowsItsException()
        {
            var task = Task.Delay(100);
            // This returns only after the delay has finished.
            Helper.WaitWithMsgPump(task);
            Assert.True(task.IsCompleted);

            var failed = Task.Delay(100).ContinueWith(_ => { throw new InvalidOperationException("failed"); });
            // The failure comes back wrapped in an AggregateException, with the original exception
            // as its inner one.
            var exception = Assert.Throws<AggregateException>(() => Helper.WaitWithMsgPump(failed));
            Assert.IsType<InvalidOperationException>(exception.InnerException);
        }

        [Fact]
        public void OfflineLicensesChanged_ReadsTheLicencesAgain()
        {
            AddOn("9NA");
            Check();

            // The licence arrives after Check, so only the OfflineLicensesChanged event can have
            // put it into addOnLicenseList.
            store.SetAddOnLicenses(Licence("9NA", 30));

            Assert.Single(StoreConsumableHelper.Instance.addOnLicenseList);
        }
    }
}
