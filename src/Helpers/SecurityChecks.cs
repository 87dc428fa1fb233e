/*
 * Guesses whether the app runs on an emulator by counting suspicious signs, and returns true when
 * the count is above zero. Signs come from the telephony service, where any exception also counts,
 * and from build hardware, display, host and manufacturer strings. LicensedPlayers adds two
 * checks: one combines a carrier name with unknown radio and serial values, the other looks at the
 * display and hardware strings.
 */
using System;
using Android.OS;
using Android.App;
using Android.Widget;
using ZXing;
using Microcharts.Droid;
using System.Numerics;
using System.Security.Cryptography;
using Nethereum.ABI;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Signers;
using System.Diagnostics.CodeAnalysis;
using Nethereum.Hex.HexTypes;
using Nethereum.RPC.Eth.DTOs;
using Android.Graphics;
using System.Net.Http;
using Nethereum.Signer;
using Android.Runtime;
using Java.Lang;
using Android.Support.V4.App;
using Android.Content;
using Android.Telephony;
using Passcode.Google;
using Android.Preferences;
using RallaBex.Droid;
using RallaBex.Helpers;

namespace RallaBex.Droid.Helpers {
	public class SecurityChecks {
		public static bool isEmulator(Activity act, bool LicensedPlayers = false) {
			// Each matching check adds one, and the caller learns only whether at least one
			// matched, not how many.
			int things = 0;
			try {
				var manager = (TelephonyManager)act.ApplicationContext.GetSystemService(Android.Content.Context.TelephonyService);
				var phoneNetworkOperator = "";
				var networkOperatorName = "";
				try {
					phoneNetworkOperator = manager.NetworkOperator;
					networkOperatorName = manager.NetworkOperatorName;
					if(LicensedPlayers) {
						if(manager.NetworkOperatorName == "T-Mobile") {
							if(Build.Radio == "unknown" && Build.Serial == "unknown" && Build.Manufacturer == "samsung") things++;
						}
					}
				} catch { phoneNetworkOperator = ""; things++; }
				if(networkOperatorName.Contains("Android")) things++;
			} catch { things++; }
			if(LicensedPlayers) {
				if(Build.Display.Contains("andy") || Build.Hardware.Contains("andy")) things++;
			}
			if(Build.Hardware.Contains("goldfish")) things++;
			if(Build.Hardware.Contains("ranchu")) things++;
			if(Build.Display.ToLowerInvariant().Contains("xamarin")) things++;
			if(Build.Hardware.Contains("vsemu")) things++;
			if(Build.Host.Contains("genymobile") || Build.Manufacturer.ToLowerInvariant().Contains("genymotion")) things++;
			if(Build.Hardware.Contains("vbox") && Build.Hardware.Contains("86")) things++;
			return things > 0;
		}
	}
}
