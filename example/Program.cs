/*
 * Fills the Store's catalogue with two subscription add-ons. It then runs the library's whole
 * cycle once and prints each answer. The cycle sets the config source, records the first open and
 * checks the licence. It then lists the add-ons with their button data, buys the first, reads the
 * licence back, prints the launch and trial counts and asks for a review. Every call goes through
 * the static ECommStoreHelperCS class, so later calls see what earlier ones stored.
 */
using System;
using System.Collections.Generic;
using Windows.Services.Store;
using Store = ECommStoreHelperCS.ECommStoreHelperCS;

namespace Example
{
    // Does the calling Windows program's part: makes the library's calls in the program's order
    // and prints each result. Usage: Example.exe <config URL or file path>
    class Program
    {
        static void Main(string[] args)
        {
            // The Store's part: the program's two subscription add-ons, the first with a trial.
            StoreContext.GetDefault().Catalog.Add(Subscription("9NYEARLYPLAN", "Yearly plan", "$29.99/year", true));
            StoreContext.GetDefault().Catalog.Add(Subscription("9NMONTHLYPLAN", "Monthly plan", "$3.99/month", false));

            // With no argument the config source is the empty string, and the tests show
            // CheckLicenseStatus then answering kECommStoreErrorUnknown.
            Store.SetConfigUrl(args.Length > 0 ? args[0] : string.Empty);
            Store.RecordFirstTimeOpenApplication();
            ECommStoreHelperCS.ECommLicense license;
            // The licence is printed even when the check fails; its status then reads
            // kECLS_Unknown, as the tests show for a missing config.
            Console.WriteLine("CheckLicenseStatus: " + Store.CheckLicenseStatus(out license) + ", " + license.licType + ", " + license.status);
            List<string> products = Store.GetStoreProductsInfo();
            // An empty list stands for failure, and only then is the error code printed: -1 when
            // the Store holds none of the configured ids, 2 when the Store query itself failed.
            Console.WriteLine("GetStoreProductsInfo: " + (products.Count > 0 ? string.Join("; ", products) : "error code " + Store.GetRequestErrorCode()));
            for (int index = 0; index < products.Count; index++)
            {
                // The button data is JSON laid out with tabs; removing them keeps each entry on
                // one printed line.
                Console.WriteLine("GetBtnTitle(" + index + "): " + Store.GetBtnTitle(index).Replace("\t", ""));
            }
            // The answer is a StorePurchaseStatus cast to int, so with no purchase answer set this
            // prints 2 (NotPurchased); IntPtr.Zero is passed as the window handle.
            Console.WriteLine("Purchase(0): " + Store.Purchase(0, IntPtr.Zero));
            // Read again after the purchase, since a successful purchase can change the licence
            // the earlier check returned.
            license = Store.GetLicenseInfo();
            Console.WriteLine("GetLicenseInfo: " + license.licType + ", " + license.status);
            ECommStoreHelperCS.TrackInfo track = Store.GetTrackInfo();
            Console.WriteLine("GetTrackInfo: " + track.szAppContext + " " + track.szAppVersion + ", launches " + track.nTotalLaunchCount
                + ", days since first launch " + track.nDaysSinceFirstLaunch + ", since last launch " + track.nDaysSinceLastLaunch
                + ", trial days " + track.nTotalDays + ", trial days left " + track.nTrialDaysLeft + ", days in current state " + track.nDaysInCurrentState);
            try
            {
                Store.InvokeProductReview();
                Console.WriteLine("InvokeProductReview: done");
            }
            catch (Exception exception)
            {
                // GetBaseException reaches the innermost exception, so the message printed is the
                // root cause even when it comes wrapped in an AggregateException.
                Console.WriteLine("InvokeProductReview: " + exception.GetBaseException().Message);
            }
        }

        static StoreProduct Subscription(string storeId, string title, string price, bool hasTrial)
        {
            // Without a trial the period is 0, so only the first add-on offers one month free.
            var subscriptionInfo = new StoreSubscriptionInfo { HasTrialPeriod = hasTrial, TrialPeriod = hasTrial ? 1u : 0u, TrialPeriodUnit = StoreDurationUnit.Month };
            return new StoreProduct
            {
                StoreId = storeId,
                ProductKind = "Durable",
                Title = title,
                Price = new StorePrice { FormattedRecurrencePrice = price },
                Skus = new List<StoreSku> { new StoreSku { SubscriptionInfo = subscriptionInfo } },
            };
        }
    }
}
