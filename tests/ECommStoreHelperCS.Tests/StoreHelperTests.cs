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
                settings[key] = null;
            }
            WriteConfig("\"9NA\"", "\"9NB\"");
            Helper.SetConfigUrl(configPath);
        }

        static void WriteConfig(string oldIds, string newIds, string ratings = "")
        {
            File.WriteAllText(configPath, "{ \"ProductIds\": { \"OldAppProductIds\": [" + oldIds + "], \"NewAppProductIds\": [" + newIds + "] }" + ratings + " }");
        }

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

        static ECommLicense Check(ECommStoreResult expected = ECommStoreResult.kECommStoreSuccess)
        {
            ECommLicense license;
            Assert.Equal(expected, Helper.CheckLicenseStatus(out license));
            return license;
        }

        [Fact]
        public void CheckLicenseStatus_UnexpiredLicence_IsActive()
        {
            WriteConfig("", "\"9NA\"");
            AddOn("9NA");
            store.SetAddOnLicenses(Licence("9NA", 30));

            var license = Check();

            Assert.Equal(ECommLicenseType.kECLT_Subscription, license.licType);
            Assert.Equal(ECommLicenseStatus.kECLS_Active, license.status);
        }
    }
}
