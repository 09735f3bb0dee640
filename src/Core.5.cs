/*
 * Places trades between four coins through an exchange API and polls trading pairs for open
 * orders. Transfer builds the list of allowed pairs, downloads current rates, picks a source coin
 * and a trade direction, and sizes the amount against minimum orders and balances. It then either
 * logs a dummy trade or posts the trade through APICALL and parses the reply.
 * Check_for_Finished_Orders walks orderPairs and clears a pair's flag when its ActiveOrders reply
 * is only a success flag. Both are coroutines that yield a string for CoroutineWithData, and
 * status lines are prepended to righttext, so the newest line appears first.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine.Networking;
using Facebook.Unity;
using System.Linq;
using UnityEngine.SceneManagement;

public partial class Core : MonoBehaviour
{
	/// <summary>
	/// Keys are pair names that Check_for_Finished_Orders iterates; the float arrays are not read
	/// in this code.
	/// </summary>
	private Dictionary<string, float[]> orderPairs = new Dictionary<string, float[]>();
	/// <summary>
	/// Needs an entry for every key in orderPairs, because Check_for_Finished_Orders indexes it
	/// directly without a lookup check.
	/// </summary>
	private Dictionary<string, bool> pairHasOrders = new Dictionary<string, bool>();

	/// <summary>
	/// An empty cur_return means the source coin is chosen automatically, while two non-empty names
	/// trade directly; yields "0" on every failure or dummy trade, otherwise the received amount as
	/// a string.
	/// </summary>
	IEnumerator Transfer(string cur_return, string cur_wanted, float amount)
	{
		// Dummy mode holds when BlockAllTrades is on, or when BlockROM and
		// cryptoascensionmodeenabled are both true, since && binds tighter than ||; the same test
		// is repeated before every post.
		if (BlockROM.isOn && cryptoascensionmodeenabled || BlockAllTrades.isOn)
		{
			righttext.text = "Attempting to Dummy Transfer " + cur_return + " to " + cur_wanted + " x " + amount + "\n" + righttext.text;
		}
		else
		{
			righttext.text = "Attempting to Transfer " + cur_return + " to " + cur_wanted + " x " + amount + "\n" + righttext.text;
		}

		// Pairs never traded in that direction; the list both filters rate requests and decides
		// between buying and selling below.
		string[] blacklist = new string[] {
			"btc_eth","btc_waves","btc_doge",
			"usd_btc","usd_eth","usd_waves","usd_doge",
			"rur_btc","rur_eth","rur_waves","rur_doge","rur_usd"
		};

		// get rates from api
		string[] currencies = new string[] { "btc", "eth", "waves", "doge" };
		// Of the 12 ordered pairs among four coins, btc_eth, btc_waves and btc_doge are
		// blacklisted, leaving 9 such as eth_btc and doge_waves.
		List<string> tradepairs = new List<string>();
		foreach (string a in currencies)
		{
			foreach (string b in currencies)
			{
				if (a != b && !tradepairs.Contains(a + "_" + b) && !blacklist.Contains(a + "_" + b))
				{
					tradepairs.Add(a + "_" + b);
				}
			}
		}
		lefttext.text = "downloading values\n" + lefttext.text;
		CoroutineWithData download = new CoroutineWithData(this, Get_CurrencyValues(tradepairs, 67));
		yield return download.coroutine;
		string l = download.result as string;
		if (l != null && l.Contains("{")) { l = l.Replace("{", ""); }


		if (l == null) { yield return "0"; yield break; }
		if (l.ToLower().Contains("pair is off") || l.ToLower().Contains("invalid pair name")) { yield return "0"; yield break; }
		if (l.ToLower().Contains("error")) { yield return "0"; yield break; }
		Debug.Log("TRANSFER: "+l);
		// The reply is read as "pair,x,y;pair,x,y"; index 0 serves as the rate for sells and index
		// 1 as the rate for buys, and a repeated pair name would make Add throw.
		string[] s1 = l.Split(";"[0]);
		Dictionary<string, float[]> rates = new Dictionary<string, float[]>();
		foreach (string s in s1)
		{
			string[] sp = s.Split(","[0]);
			rates.Add(sp[0], new float[] {float.Parse(sp[1]), float.Parse(sp[2]) });
		}

		Dictionary<string, float> higher_currencies = new Dictionary<string, float>();
		// Each held main coin is valued in currencyValues, and the one whose holding is worth the
		// most is the source used when cur_return is empty.
		foreach (KeyValuePair<string, float> entry in baseRates)
		{
			float value = 0;

			// A coin is valued as its balance times its base rate, and cur_wanted is left out so
			// that it is never its own source.
			if (balances.ContainsKey(entry.Key) && baseRates.ContainsKey(entry.Key))
			{
				value = balances[entry.Key] * baseRates[entry.Key];

				if (entry.Key != cur_wanted)
				{
					higher_currencies.Add(entry.Key, value);
				}
			}
	
		}
		
		if (higher_currencies.Count <= 0 || higher_currencies == null)
		{
			Debug.Log("No Currencies to transfer from");
			righttext.text = "No Currencies to transfer from\n" + righttext.text;
			yield return "0"; yield break;
		}

		// Sorts by descending value, so {eth: 3, doge: 5} gives doge; the choice is only used when
		// cur_return is empty.
		string cur_return_full = higher_currencies.OrderBy(a => -a.Value).ElementAt(0).Key;
		string[] post_data = new string[0];

		float cur_return_amount = 0;
		float cur_wanted_amount = 0;

		if (cur_return == "" && cur_wanted != "")
		{

			//Attempt to buy wanted currency from heaviest currency
			if (BlockROM.isOn && cryptoascensionmodeenabled|| BlockAllTrades.isOn)
			{
				righttext.text = "Attempting to DUmmy Transfer " + cur_return_full + " to " + amount + " " + cur_wanted + "\n" + righttext.text;
			}
			else
			{
				righttext.text = "Attempting to Transfer " + cur_return_full + " to " + amount + " " + cur_wanted + "\n" + righttext.text;
			}
			// Index 3 of minimumOrder is read as the pair's minimum, with cur_return_amount taken
			// from source_wanted and cur_wanted_amount from wanted_source.
			if (minimumOrder.ContainsKey(cur_return_full+"_"+ cur_wanted))
			{
				string s = cur_return_full+"_"+cur_wanted;
				cur_return_amount = minimumOrder[s][3];
			}
			if (minimumOrder.ContainsKey(cur_wanted + "_" + cur_return_full))
			{
				string s = cur_wanted+"_"+cur_return_full;
				cur_wanted_amount = minimumOrder[s][3];
			}
			
			// When wanted_source is allowed, wanted is bought with source at rate[1]; amount is in
			// wanted units and amount * qty_rate is the cost in source.
			if (!blacklist.Contains(cur_wanted + "_" + cur_return_full) && balances.ContainsKey(cur_return_full))
			{
				if (!rates.ContainsKey(cur_wanted + "_" + cur_return_full)) {  yield return "0";yield break;}
				float qty_rate = rates[cur_wanted + "_" + cur_return_full][1];
				// Example: amount 10, rate 0.5 and minimum 6 give a cost of 5 < 6, so amount
				// becomes 12, then 12.024 after the 0.2% margin; a balance of 5 then caps it at 10
				// and then 9.98.
				if ((amount * qty_rate) < cur_wanted_amount)
				{
					amount =cur_wanted_amount / qty_rate;
				}
				amount += (amount * 0.002f);
				if ((amount * qty_rate) > balances[cur_return_full])
				{
					Debug.Log("Adjust "+amount+" to "+ (balances[cur_return_full] / qty_rate));
					amount = balances[cur_return_full] / qty_rate;
					amount -= (amount * 0.002f);
				}
				
				righttext.text = "Attempting to buy "+amount+" "+cur_wanted+" from " + cur_return_full+"\n"+ righttext.text;
				Debug.Log("Attempting to buy " + amount + " " + cur_wanted + " from " + cur_return_full+" at rate "+ qty_rate+" = "+(amount * qty_rate));
				post_data = new string[] { "Trade",cur_wanted + "_" + cur_return_full, "buy", qty_rate.ToString(), amount.ToString() };
				if (BlockROM.isOn && cryptoascensionmodeenabled|| BlockAllTrades.isOn)
				{
					righttext.text = "Dummy transfer (buy) "+cur_wanted + "_" + cur_return_full+" "+amount+" qty at rate "+qty_rate+"\n"+righttext.text;
					yield return "0";yield break;
				}
			}
			else
			{
				//purchase from eth or btc
				if (!rates.ContainsKey(cur_return_full + "_" + cur_wanted) || !balances.ContainsKey(cur_return_full)) { yield return "0"; yield break; }
				// The sell path turns amount from wanted units into source units by dividing by
				// rate[0], then raises it to the minimum and caps it at the balance with no margin
				// taken off.
				float qty_rate = rates[cur_return_full + "_" + cur_wanted][0];
				amount /= qty_rate;
				if ((amount * qty_rate) < cur_return_amount)
				{
					amount = cur_return_amount / qty_rate;
				}
				amount += (amount * 0.002f);
				if (amount > balances[cur_return_full])
				{
					amount = balances[cur_return_full];
				}
				righttext.text = "Attempting to sell " + cur_return_full + " to " + amount + " " + cur_wanted + "\n" + righttext.text;
				Debug.Log("Attempting to sell " + cur_return_full + " to " + amount + " " + cur_wanted+" at rate "+ qty_rate + " = " + (amount * qty_rate));
				post_data = new string[] { "Trade",cur_return_full + "_" + cur_wanted, "sell", qty_rate.ToString(), amount.ToString() };
				if (BlockROM.isOn && cryptoascensionmodeenabled|| BlockAllTrades.isOn)
				{
					righttext.text = "Dummy transfer (sell) "+cur_return_full + "_" + cur_wanted+" "+amount+" qty at rate "+qty_rate+"\n"+righttext.text;
					yield return "0";yield break;
				}
			}
		}

		if (cur_return != "" && cur_wanted != "")
		{
			// A direct sell of cur_return_cur_wanted at rate[0] uses amount in cur_return units;
			// otherwise the reverse pair is bought, with amount divided by rate[0] and reduced by
			// 0.2%.
			if (!blacklist.Contains(cur_return+"_"+cur_wanted))
			{
				if (!rates.ContainsKey(cur_return + "_" + cur_wanted)) { yield return "0"; yield break; }
				post_data = new string[] { "Trade",cur_return + "_" + cur_wanted, "sell", rates[cur_return + "_" + cur_wanted][0].ToString(), amount.ToString() };
				if (BlockROM.isOn && cryptoascensionmodeenabled|| BlockAllTrades.isOn)
				{
					righttext.text = "Dummy transfer (sell) "+cur_return + "_" + cur_wanted+" "+amount+" qty at rate "+rates[cur_return + "_" + cur_wanted][0].ToString()+"\n"+righttext.text;
					yield return "0";yield break;
				}
			}
			else if (!blacklist.Contains(cur_wanted + "_" + cur_return))
			{
				if (!rates.ContainsKey(cur_wanted + "_" + cur_return)) { yield return "0"; yield break; }
				amount /= rates[cur_wanted + "_" + cur_return][0];
				amount -= amount * 0.002f;
				post_data = new string[] { "Trade",cur_wanted + "_" + cur_return, "buy", rates[cur_wanted + "_" + cur_return][1].ToString(), amount.ToString() };
				if (BlockROM.isOn && cryptoascensionmodeenabled|| BlockAllTrades.isOn)
				{
					righttext.text = "Dummy transfer (buy) " + cur_wanted + "_" + cur_return + " " + amount + " qty at rate " + rates[cur_wanted + "_" + cur_return][1].ToString() + "\n" + righttext.text;
					yield return "0";yield break;
				}
			}
		}

		//do transaction
		string[] d = new string[] { "method", "pair", "type", "rate", "amount" };
		CoroutineWithData trade = new CoroutineWithData(this, APICALL(d, post_data));
		yield return trade.coroutine;
		string data = trade.result as string;
		string shown = data;
		// The exchange's error text is trimmed and shown with the requested amount above it.
		if (shown.Contains("success\":0,\"error\":"))
		{
			shown = shown.Replace("success\":0,\"error\":", "");
			shown = "requested: " + amount + "\n" + shown;
			righttext.text = shown + "\n" + righttext.text;
			yield return "0";yield break;
		}
		righttext.text = shown + "\n" + righttext.text;
		if (data.ToLower().Contains("error")) {
			righttext.text = "Can't Sell Back, "+data + "\n" + righttext.text;
			yield return "0";yield break;
		}
		// When the reply, without its quotes, contains "funds:", balances are refreshed from it before
		// parsing.
		string fund_string = data.Replace("\"", "");
		if (fund_string.Contains("funds:")) {
			SortFunds(fund_string);
		}
		// After quotes and braces are stripped, comma field 1 is read as the received amount,
		// field 2 as the remainder and field 3 as the order id, so this parse depends on the
		// reply's field order.
		data = StripAll(data, new string[] { "\"", "{", "}" }); Debug.Log(data);
		string[] status = data.Split(","[0]);
		string g = status[1];
		g = StripAll(g, new string[] { ":", "return", "received" });
		float r_amount = float.Parse(g);
		string rem = status[2];
		rem = StripAll(rem, new string[] { ":", "remains" });
		// A positive remainder means the order was only partly filled; timerSellReserves is
		// awaited with the order id, and its result replaces the received amount.
		if (float.Parse(rem) > 0)
		{
			string oid = status[3];
			oid = StripAll(oid, new string[] { ":", "order_id" });
			CoroutineWithData cancel = new CoroutineWithData(this, timerSellReserves(oid));
			yield return cancel.coroutine;
			r_amount = float.Parse(cancel.result as string);
		}
		righttext.text = cur_return + " Transfered --> " + r_amount + " " + cur_wanted + "\n" + righttext.text;
		yield return r_amount.ToString();
	}

	public IEnumerator Check_for_Finished_Orders()
	{
		Debug.Log("ActiveOrders...");
		string[] p = new string[] { "method", "pair" };
		// With BlockROM on, eth_btc is added to both dictionaries together so the flag lookup
		// below always finds it.
		if (BlockROM.isOn && !orderPairs.ContainsKey("eth_btc")) 
		{
			orderPairs.Add("eth_btc", new float[2]);
			pairHasOrders.Add("eth_btc", true);
		}
		foreach (KeyValuePair<string, float[]> entry in orderPairs)
		{

			if (pairHasOrders[entry.Key])
			{
				Debug.Log("Searching: " + entry.Key);
				string[] post_data = new string[] { "ActiveOrders", entry.Key.ToString() };
				CoroutineWithData request = new CoroutineWithData(this, APICALL(p, post_data));
				yield return request.coroutine;
				string result = request.result as string;
				result = StripAll(result, new string[] { "{", "}", "\"" });
				// A bare "success:1" after stripping means the pair has no active orders, so its
				// flag is cleared and later calls skip that pair.
				if (result == "success:1")
				{
					pairHasOrders[entry.Key] = false;
				}
				else
				{
					Debug.Log("ActiveOrders Result: " + result);
					// Any other reply is split into fields on commas and then into key and value
					// on colons.
					string[] s1 = result.Split(","[0]);
					foreach (string s in s1)
					{
						string[] sp = s.Split(":"[0]);
						if (s.Contains("return"))
						{
							string a = sp[1];
						}
						if (s.Contains("pair"))
						{
							string a = sp[1];
						}
						if (s.Contains("type"))
						{
							string a = sp[1];
						}
						if (s.Contains("amount"))
						{
							string a = sp[1];
						}
						if (s.Contains("rate"))
						{
							string a = sp[1];
						}
						if (s.Contains("timestamp_created"))
						{
							string a = sp[1];
						}
					}

				}
			}
		}
		// Yields "done" once every pair has been visited.
		yield return "done";
	}
}
