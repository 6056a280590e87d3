// Stand-in for the Windows Runtime's Windows.Services.Store (the Microsoft Store), which this
// machine lacks. Its caller fills the program's add-on catalogue, the user's collection (the
// add-ons whose IsInUserCollection is true) and the user's add-on licences, as the Store would
// hold them; each query answers from those, filtered by the kinds and ids asked. It is a billing
// stand-in: a purchase answers NotPurchased unless a test's own call sets another answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ECommStoreHelperCS;
using Windows.Foundation;

namespace Windows.Services.Store
{
    public sealed class StoreContext : IInitializeWithWindow
    {
        static readonly StoreContext current = new StoreContext();
        Dictionary<string, StoreLicense> addOnLicenses = new Dictionary<string, StoreLicense>();

        // The program's add-ons in the Store, filled by the caller.
        public List<StoreProduct> Catalog { get; } = new List<StoreProduct>();

        // Set by a test's own call only.
        internal StorePurchaseStatus PurchaseStatus { get; set; } = StorePurchaseStatus.NotPurchased;
        internal StoreRateAndReviewStatus RateAndReviewStatus { get; set; } = StoreRateAndReviewStatus.CanceledByUser;
        internal Exception QueryError { get; set; }

        public event TypedEventHandler<StoreContext, object> OfflineLicensesChanged;

        public static StoreContext GetDefault()
        {
            return current;
        }

        // Replaces the user's add-on licences, and tells the program that they changed.
        public void SetAddOnLicenses(params StoreLicense[] licenses)
        {
            addOnLicenses = licenses.ToDictionary(license => license.SkuStoreId);
            OfflineLicensesChanged?.Invoke(this, null);
        }

        /// <summary>
        /// In this stub the body is empty and the window handle is ignored; on Windows this call
        /// binds the Store's dialogs to that window.
        /// </summary>
        public void Initialize(IntPtr hwnd)
        {
        }

        public Task<StoreAppLicense> GetAppLicenseAsync()
        {
            // Only AddOnLicenses is filled in this stub; the Windows StoreAppLicense also reports
            // the program's own licence, such as IsActive and IsTrial.
            return Task.FromResult(new StoreAppLicense { AddOnLicenses = new Dictionary<string, StoreLicense>(addOnLicenses) });
        }

        public Task<StoreProductQueryResult> GetUserCollectionAsync(IEnumerable<string> productKinds)
        {
            return Query(productKinds, product => product.IsInUserCollection);
        }

        public Task<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds)
        {
            return Query(productKinds, product => true);
        }

        // Takes product ids or SKU ids ("productId/skuId").
        public Task<StoreProductQueryResult> GetStoreProductsAsync(IEnumerable<string> productKinds, IEnumerable<string> storeIds)
        {
            return Query(productKinds, product => storeIds.Any(id => id.Split('/')[0] == product.StoreId));
        }

        Task<StoreProductQueryResult> Query(IEnumerable<string> productKinds, Func<StoreProduct, bool> wanted)
        {
            var products = new Dictionary<string, StoreProduct>();
            if (QueryError == null)
            {
                foreach (var product in Catalog.Where(product => productKinds.Contains(product.ProductKind) && wanted(product)))
                {
                    products[product.StoreId] = product;
                }
            }
            return Task.FromResult(new StoreProductQueryResult { Products = products, ExtendedError = QueryError });
        }

        /// <summary>
        /// In this stub storeId is ignored and no purchase dialog appears: every call answers the
        /// PurchaseStatus last set, which is NotPurchased by default. On Windows the Store shows
        /// its purchase dialog and reports the user's outcome.
        /// </summary>
        public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            return Task.FromResult(new StorePurchaseResult { Status = PurchaseStatus });
        }

        /// <summary>
        /// In this stub no dialog appears, and the answer is the RateAndReviewStatus last set,
        /// which is CanceledByUser by default. On Windows the Store shows its rate-and-review
        /// dialog.
        /// </summary>
        public Task<StoreRateAndReviewResult> RequestRateAndReviewAppAsync()
        {
            return Task.FromResult(new StoreRateAndReviewResult { Status = RateAndReviewStatus });
        }
    }

    public sealed class StoreAppLicense
    {
        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; set; }
    }

    public sealed class StoreLicense
    {
        public string SkuStoreId { get; set; }
        public bool IsActive { get; set; }
        public DateTimeOffset ExpirationDate { get; set; }
        public string ExtendedJsonData { get; set; }
    }

    public sealed class StoreProduct
    {
        public string StoreId { get; set; }
        public string ProductKind { get; set; }
        public string Title { get; set; }
        public StorePrice Price { get; set; }
        public IReadOnlyList<string> Keywords { get; set; } = new List<string>();
        public string ExtendedJsonData { get; set; } = string.Empty;
        public bool IsInUserCollection { get; set; }
        public IReadOnlyList<StoreSku> Skus { get; set; }
    }

    public sealed class StoreSku
    {
        public StoreCollectionData CollectionData { get; set; }
        public StoreSubscriptionInfo SubscriptionInfo { get; set; }
    }

    public sealed class StorePrice
    {
        public string FormattedRecurrencePrice { get; set; }
    }

    public sealed class StoreCollectionData
    {
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public bool IsTrial { get; set; }
    }

    public sealed class StoreSubscriptionInfo
    {
        public bool HasTrialPeriod { get; set; }
        public uint TrialPeriod { get; set; }
        public StoreDurationUnit TrialPeriodUnit { get; set; }
    }

    public enum StoreDurationUnit
    {
        Minute,
        Hour,
        Day,
        Week,
        Month,
        Year,
    }

    public sealed class StoreProductQueryResult
    {
        public IReadOnlyDictionary<string, StoreProduct> Products { get; set; }
        public Exception ExtendedError { get; set; }
    }

    public sealed class StorePurchaseResult
    {
        public StorePurchaseStatus Status { get; set; }
        public Exception ExtendedError { get; set; }
    }

    public enum StorePurchaseStatus
    {
        Succeeded,
        AlreadyPurchased,
        NotPurchased,
        NetworkError,
        ServerError,
    }

    public sealed class StoreRateAndReviewResult
    {
        public StoreRateAndReviewStatus Status { get; set; }
    }

    public enum StoreRateAndReviewStatus
    {
        Succeeded,
        CanceledByUser,
        NetworkError,
        Error,
    }
}
