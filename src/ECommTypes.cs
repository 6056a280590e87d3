/*
 * Declares the result codes, license enums and four sequential, Unicode-marshaled structs used for
 * interop calls. Fixed-length string fields give each struct a fixed size when it is passed across
 * the marshaling boundary.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;


namespace ECommStoreHelperCS
{
	/// <summary>
	/// Success is 0, cancel is 1, codes 2 to 4 are errors, and -1 means unknown.
	/// </summary>
	public enum ECommStoreResult
	{
		kECommStoreErrorUnknown = -1,
		kECommStoreSuccess = 0,
		kECommStoreCancel = 1,
		kECommStoreErrorNetwork = 2,	// Network error while communicating with server
		kECommStoreErrorValidateReceipt = 3,	// Problem with validating the receipt on the server.
		kECommStoreErrorNetworkRefreshReceipt = 4, // Purchase to complete and was successful but license refresh (after) failed.
	};

	public enum ECommLicenseType
	{
		/// <summary>
		/// Named values start at 1, so a zeroed field matches no named member.
		/// </summary>
		kECLT_Unknown = -1,
		kECLT_Trial = 1,
		kECLT_Subscription = 2
	};

	public enum ECommLicenseStatus
	{
		kECLS_Unknown = -1,
		kECLS_Active = 1,
		kECLS_Expired = 2,
	};

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ProductInfo
	{
		/// <summary>
		/// ByValTStr counts characters including the terminating null, so Title keeps at most 99
		/// characters and longer strings are truncated when marshaled.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
		public string Title;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
		public string CurrencyCode;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
		public string FormattedPrice;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
		public string Description;
	};

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ECommConfig
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
		public string szLangCode;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string szWebUrl;
		/// <summary>
		/// A size of 33 holds 32 characters plus the terminator.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		public string szAppSecret;
	};

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ECommLicense
	{
		public ECommLicenseType licType;
		public ECommLicenseStatus status;
	};

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct TrackInfo
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string szAppContext;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string szAppVersion;
		/// <summary>
		/// C# long is 64 bits, so each count marshals as an 8-byte integer.
		/// </summary>
		public long nDaysSinceFirstLaunch;
		public long nDaysSinceLastLaunch;
		public long nTotalLaunchCount;
		public long nTotalDays;
		public long nTrialDaysLeft;
		public long nDaysInCurrentState;
	};
}
