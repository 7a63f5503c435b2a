/*
 * Receives attribution callbacks as strings on a singleton component and logs each one. Only
 * conversion data goes further: it is decoded from JSON into a Hashtable, its status decides
 * whether source and campaign are read, and the result is passed to PlayerHandler as an
 * Acquisition. The remaining callbacks log their argument and do nothing else.
 */
using Core.Debugging;
using Core.Utils;
using System.Collections;

public class AppsFlyerTrackerCallbacks : MonoSingleton<AppsFlyerTrackerCallbacks>
{
	/// <summary>
	/// Keys looked up in the decoded conversion table. The two public status strings are matched
	/// exactly, so any other spelling or case falls into the invalid-status branch.
	/// </summary>
	private static string CONVERSION_KEY_STATUS = "af_status";
	private static string CONVERSION_KEY_CAMPAIGN = "campaign";
	private static string CONVERSION_KEY_SOURCE = "media_source";
	public static string CONVERSION_STATUS_ORGANIC = "Organic";
	public static string CONVERSION_STATUS_NONORGANIC = "Non-organic";

	protected override void Init()
	{
		Debugger.Log("AppsFlyerTrackerCallbacks on Start", 21);
	}

	protected override void Update()
	{

	}

	public void didReceiveConversionData(string conversionData)
	{
		Debugger.Log("AppsFlyerTrackerCallbacks:: got conversion data = " + conversionData, 21);

		// A null or empty payload is only logged, and no Acquisition reaches PlayerHandler.
		if (!string.IsNullOrEmpty(conversionData))
		{
			Hashtable table = JSON.JsonDecode(conversionData) as Hashtable;

			string source = null; // 	media_source
			string campaign = null; //	campaign

			// The as cast yields null both for a missing key and for a non-string value, so either
			// case skips the status checks.
			string status = table[CONVERSION_KEY_STATUS] as string; 		// status  
			if (!string.IsNullOrEmpty(status))
			{
				if (status == CONVERSION_STATUS_ORGANIC)
				{
					Debugger.Log("AppsFlyerTrackerCallbacks::didReceiveConversionData organic", 21);
				}
				else if (status == CONVERSION_STATUS_NONORGANIC)
				{
					Debugger.Log("AppsFlyerTrackerCallbacks::didReceiveConversionData non-organic", 21);
					// Source and campaign are read only for non-organic installs; for organic or
					// unrecognised status they stay null.
					source = table[CONVERSION_KEY_SOURCE] as string; 	// media_source
					campaign = table[CONVERSION_KEY_CAMPAIGN] as string; 	// campaign
				}
				else
				{
					Debugger.Error("Invalid status from appsflyer: " + status, 21);
				}
			}


			// Built whenever the payload is non-empty, even when status is null or invalid; e.g.
			// status "Organic" gives null source and campaign.
			EvrarioObjects.Player.Acquisition acquisition = new EvrarioObjects.Player.Acquisition() { status = status, campaign = campaign, source = source };
			PlayerHandler.Instance.HandleConversionData(acquisition);
		}
	}

	public void didReceiveConversionDataWithError(string error)
	{
		Debugger.Log("AppsFlyerTrackerCallbacks:: got conversion data error = " + error, 21);
	}

	public void didFinishValidateReceipt(string validateResult)
	{
		Debugger.Log("AppsFlyerTrackerCallbacks:: got didFinishValidateReceipt  = " + validateResult, 21);
	}

	public void didFinishValidateReceiptWithError(string error)
	{
		Debugger.Log("AppsFlyerTrackerCallbacks:: got idFinishValidateReceiptWithError error = " + error, 21);
	}

	public void onAppOpenAttribution(string validateResult)
	{
		Debugger.Log("AppsFlyerTrackerCallbacks:: got onAppOpenAttribution  = " + validateResult, 21);
	}

	public void onAppOpenAttributionFailure(string error)
	{
		Debugger.Log("AppsFlyerTrackerCallbacks:: got onAppOpenAttributionFailure error = " + error, 21);
	}

	public void onInAppBillingSuccess()
	{
		Debugger.Log("AppsFlyerTrackerCallbacks:: got onInAppBillingSuccess succcess", 21);
	}

	public void onInAppBillingFailure(string error)
	{
		Debugger.Log("AppsFlyerTrackerCallbacks:: got onInAppBillingFailure error = " + error, 21);
	}

}
