/*
 * Sells held reserve coins for a profit and refreshes wallet balances by talking to the exchange
 * through APICALL. sellreserves prices each reserve against its stored pair rates, places a sell
 * order when the margin clears 0.4%, and hands any partly filled order to timerSellReserves. That
 * coroutine polls the order and cancels it once it stalls. retrieveBalances fetches account info
 * and passes the funds text through SortFunds, while set_wids parses a funds block into balances,
 * totals it in the h coin and warns about low wallets. Reserves, balances, storedValues,
 * minimumOrder and autolist.profitCount are shared fields that these coroutines read and change
 * while they run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Facebook.Unity;


public partial class Core : MonoBehaviour{
	/// <summary>
	/// Cleared by set_wids after it opens the low-wallet popup, so later balance refreshes don't
	/// open it again.
	/// </summary>
	private bool popupCheck = true;

	/// <summary>
	/// Handles one reserve coin at a time. Each coin must be in balances, and its candidate pairs
	/// are tried from the lowest stored rate upward; only a pair whose margin over the reserve
	/// price clears 0.4% gets a sell order.
	/// </summary>
	private IEnumerator sellreserves(){

		// The loop walks a copy, so the body can change Reserves without breaking the enumeration.
		Dictionary<string, float> tempReserves = new Dictionary<string, float>();
		foreach (var item in Reserves){
			tempReserves.Add(item.Key, item.Value);
		}

		foreach (var item in tempReserves){
			//check to see if the balances contain the item string, that is the key
			if (balances.ContainsKey(item.Key)){
				righttext.text = "balances contains "+item.Key+"\n" +righttext.text;

				Dictionary<string, float> hold = new Dictionary<string, float>();

				// Collects the stored rate of each main-coin pair for this reserve; a pair with no
				// stored rate adds 3 to the coin's profitCount instead.
				foreach (string str in mainCoins){
					if (storedValues.ContainsKey(item.Key + "_" + str)){
						float dec = storedValues[item.Key + "_" + str];
						hold.Add(str, dec);
					}else{
						if (autolist.profitCount.ContainsKey(item.Key)){
							int val = autolist.profitCount[item.Key];
							val += 3;
							autolist.profitCount[item.Key] = val;
						}

						righttext.text = "Stored Values(" + item.Key +"_" + str +") does not contain: " + item.Key +"\n"+righttext.text;
					}
				}

				Dictionary<string, float> sortedEquipDict = new Dictionary<string, float>();

				// Sorts ascending by stored rate, so the lowest-rated pair is tried first.
				foreach (var pair in hold.OrderBy(pair => pair.Value)){
					sortedEquipDict.Add(pair.Key, pair.Value);
				}

				foreach (var entry in sortedEquipDict){
					string pair = entry.Key;
					float bidRate = entry.Value;

					// Takes 0.2% off the rate, so a stored rate of 100 is priced as 99.8.
					bidRate = bidRate - (bidRate * 0.002f);

					if (pair == ""){
						//not listed on your stored values dict
						righttext.text = "Could not determine Values: " + item.Key +"_" + pair+"\n" +righttext.text;
						continue;
					}

					// Checked again for each pair, so once the coin's reserve entry is gone its
					// other pairs are skipped.
					if (Reserves.ContainsKey(item.Key)){
						float dif = bidRate - Reserves[item.Key];
						// Margin as a percent of the reduced rate: a reserve price of 99 against
						// 99.8 gives 0.8 / 99.8 * 100 ≈ 0.80%.
						float profitGain = (dif / bidRate) * 100;

						// Any positive margin adds 9 to the coin's profitCount.
						if (profitGain > 0 && autolist.profitCount.ContainsKey(item.Key)){
							int val = autolist.profitCount[item.Key];
							val += 9;
							autolist.profitCount[item.Key] = val;
						}

						// The whole wallet balance is sold, but only if it meets the pair's
						// minimum amount, stored at index 2 of minimumOrder.
						if (profitGain > 0.4f){
							string sellAMOUNT = balances[item.Key].ToString();

							if (float.Parse(sellAMOUNT) < minimumOrder[item.Key + "_" + pair][2]){
								righttext.text = item.Key +" amount("+ sellAMOUNT +") is less than minimum AMOUNT(" +minimumOrder[item.Key + "_" + pair][2] +")\n"+righttext.text;
								continue;
							}

							string sellRATE = u_pair_pure[item.Key+"_"+pair].ToString();
							//subtract profit% to allow order to sell for less than profit
							float macProfit = profitGain - (profitGain - 0.4f);
							macProfit = macProfit / 100;
							sellRATE = (float.Parse(sellRATE) - (float.Parse(sellRATE)*macProfit)).ToString();

							float min = minimumOrder[item.Key + "_" + pair][3];
							//add 0.3% to the minimum sale total
							min = min + (min*0.003f);

							// float.ToString can give exponent notation such as 1E-05, so both
							// strings are expanded before they are parsed and sent.
							if (sellRATE.Contains("E")){
								sellRATE = ExpandExponent(sellRATE);
							}

							if (sellAMOUNT.Contains("E")){
								sellAMOUNT = ExpandExponent(sellAMOUNT);
							}

							// Rate times amount must reach the pair's minimum total from index 3,
							// raised by 0.3%.
							if (float.Parse(sellRATE) * float.Parse(sellAMOUNT) < min){
								righttext.text = item.Key+"_"+pair +" is Below Minimum Sale TOTAL\n"+righttext.text;
								continue;
							}

							if (float.Parse(sellAMOUNT) == (float.PositiveInfinity) || float.Parse(sellRATE) == (float.PositiveInfinity)){
								righttext.text = "Can not be infinity\n"  + righttext.text;
								continue;
							}

							Debug.Log("Reserves SELLING: "+item.Key+" "+sellAMOUNT+" qty X "+sellRATE +" rate = "+(float.Parse(sellAMOUNT) * float.Parse(sellRATE))+" "+pair+" min("+min+")");

							righttext.text = "Reserves SELLING: "+item.Key+" "+sellAMOUNT+" qty X "+sellRATE +" rate = "+(float.Parse(sellAMOUNT) * float.Parse(sellRATE))+" "+pair+" min("+min+")\n"+righttext.text;

							string[] param = { "method", "pair", "type", "rate", "amount" };
							string[] data = { "Trade", item.Key + "_" + pair, "sell", sellRATE, sellAMOUNT };

							CoroutineWithData sellRequest = new CoroutineWithData(this, APICALL(param, data));
							yield return sellRequest.coroutine;

							string returned = sellRequest.result as string;
							Debug.Log(returned);

							// Compared as an exact string. The local balance drops by 1e-8, and by at
							// least one step of the float, so a later pass asks for a smaller amount.
							if(returned == "{\"success\":0,\"error\":\"Insufficient funds in wallet of the first currency of the pair\"}"){
								balances[item.Key] = MathF.BitDecrement(balances[item.Key] - 0.00000001f);
							}else if (returned == null) {
								righttext.text = "Returned NULL " + returned + "\n" + righttext.text;
							}else if (returned.Contains("error")) {
								righttext.text = "Returned error " + returned + "\n" + righttext.text;
							}else{


								returned = returned.Replace("\"", "");
								Debug.Log("reserves sell return: " + returned);


								if (returned.Contains("error")) {
									righttext.text = "Sell Reserves FAILED: " + returned + "\n" + righttext.text;
									audiosource.PlayOneShot(errorSFX);
									LogTrade("Reserves Failed to Sell (Reserves) " + sellAMOUNT +" "+ item.Key + "_"+pair, false);
								}else{

									if (returned.Contains("funds:")){
										SortFunds(returned);
									}

									// The text before "funds:" is shown as the order summary.
									string[] CryptoArray = returned.Split(new string[] { "funds:" }, System.StringSplitOptions.None);
									righttext.text = CryptoArray[0] + "\n" + righttext.text;
									Debug.Log(CryptoArray[0]);

									// The fields are read by position, so index 2 must hold
									// "remains:" and index 3 "order_id:" in the reply with its
									// quotes removed.
									string[] split = returned.Split(',');

									float remain = float.Parse(split[2].Replace("remains:", ""));
									righttext.text = "Remains: " + remain + "\n" + righttext.text;
									Debug.Log("Remains: " + remain);

									// A zero remainder means the order filled at once; anything
									// left is polled until it fills or is cancelled.
									if (remain > 0){
										string order_id = split[3];
										order_id = order_id.Replace("order_id:", "");

										righttext.text = "Reserves WaitForOrder " + order_id + "\n" + righttext.text;
										Debug.Log("Reserves WaitForOrder " + order_id);

										CoroutineWithData waitRequest = new CoroutineWithData(this, timerSellReserves(order_id));
										yield return waitRequest.coroutine;

										string waitforreturned = waitRequest.result as string;

										// A missing poll result ends the whole coroutine, so the
										// reserves still waiting in the loop are not handled on
										// this pass.
										if (waitforreturned == null || waitforreturned == ""){
											Debug.Log("PROBLEM, result is null");
											yield break;
										}

										righttext.text = "WaitForOrder Successful Amount: " + waitforreturned + " / " + sellAMOUNT + "\n" + righttext.text;
										Debug.Log("in trades WaitForOrder Successful Amount: " + waitforreturned);

										// Without a funds block in the reply, the balances are
										// moved locally: the filled amount leaves the coin, and
										// its proceeds at sellRATE are added to the pair coin.
										if (!returned.Contains("funds:")){
											balances[item.Key] -= float.Parse(waitforreturned);
											balances[pair] = (balances.ContainsKey(pair) ? balances[pair] : 0f) + float.Parse(waitforreturned) * float.Parse(sellRATE);
										}



										// Compared as numbers, so "1.50" against "1.5" counts as a
										// full sale.
										if (float.Parse(waitforreturned) != float.Parse(sellAMOUNT) && waitforreturned != "0"){
											righttext.text = waitforreturned + "\n" + righttext.text;

											Debug.Log("Reserves Sold " + waitforreturned + " " + item.Key + "_" + pair + " for " + sellRATE +" + "+(float.Parse(sellRATE) * float.Parse(waitforreturned)) +" "+profitGain + "%");
											LogTrade("Reserves Sold " + waitforreturned + " " + item.Key + "_" + pair + " for " + sellRATE + " + " + (float.Parse(sellRATE) * float.Parse(waitforreturned)) + " " + profitGain + "%", true);

											audiosource.PlayOneShot(cashregSFX);
										}else if (waitforreturned == "0"){
											Debug.Log("WaitForOrder Returned 0");
											LogTrade("Reserves Failed to Sell (Reserves) " + sellAMOUNT +" "+ item.Key + "_"+pair, false);
										}else if (float.Parse(waitforreturned) == float.Parse(sellAMOUNT) && waitforreturned != "0"){
											righttext.text = waitforreturned + "\n" + righttext.text;

											LogTrade("Reserves Sold All " + sellAMOUNT + " " + item.Key + "_" + pair + " for " + sellRATE + " + " + (float.Parse(sellRATE) * float.Parse(waitforreturned)) + " " + profitGain + "%", true);

											audiosource.PlayOneShot(cashregSFX);

											// A full sale either adds the coin to invalidCoins and
											// calls RemoveList, or calls removeReserves, depending
											// on the toggle.
											if (removeReservesTick.isOn){
												invalidCoins.Add(item.Key);
												RemoveList();
											}else{
												removeReserves(item.Key, "Sell Reserves");
											}
										}

									}else{
										// Filled when placed, so the full sellAMOUNT is logged as
										// sold.
										righttext.text = "All Sold \n" + righttext.text;
										Debug.Log("ALL RESERVES SOLD");

										LogTrade("Reserves Sold All " + sellAMOUNT + " " + item.Key + "_" + pair + " for " + sellRATE + " + " + (float.Parse(sellRATE) * float.Parse(sellAMOUNT)) + " " + profitGain + "%", true);

										audiosource.PlayOneShot(cashregSFX);

										if (removeReservesTick.isOn){
											invalidCoins.Add(item.Key);
											RemoveList();
										}else{
											removeReserves(item.Key, "Sell Reserves");
										}
									}
								}
							}
						}else{
							righttext.text = item.Key +"_"+pair +" Profit too low " + profitGain + "%\n" +righttext.text;
						}
					}
				}
			}else{
				righttext.text = "balances does not contain key "+item.Key+"\n" +righttext.text;
			}
		}

		yield return "done selling reserves";
	}

	/// <summary>
	/// Polls OrderInfo every waitcheck seconds and yields the filled amount as a string: the start
	/// amount when the remainder reaches 0, the filled part when it cancels, and "0" on an error or
	/// a null reply.
	/// </summary>
	IEnumerator timerSellReserves(string id, bool isold = false, float Totaltime = 0f){
		bool running = true;
		float wtime = 1;
		int checkCount = 0;
		// checkCount only grows on polls where the remaining amount didn't change, so checkCount *
		// waitcheck counts stalled seconds, not elapsed time.
		float waitcheck = 2f;
		string amount = "";
		string type = "";
		float previousamount = -1f;

		while (running){
			// && binds tighter than ||, so this reads as three cases: a buy is cancelled after one
			// stalled poll (2s), a sell after five (10s), and any order after ten (20s).
			if (checkCount * waitcheck >= 2 && type == "buy" || checkCount * waitcheck >= 10 && type == "sell" || checkCount * waitcheck >= 20){
				righttext.text = "Canceling " + type + " Order " + id + "\n" + righttext.text;
				float foramount = 0f;

				// Filled part is start amount minus remainder: a start of 5 with 2 left yields
				// "3". The cancel request is not awaited before this value is returned.
				foramount = float.Parse(amount) - wtime;

				Debug.Log("Canceling " + type + " Order " + id + " amount: " + foramount);

				cancel_order(id);

				yield return foramount.ToString();
				running = false;
			}else{

				righttext.text = "Waiting For Order to Complete: " + (checkCount * waitcheck) + "sec\n" + righttext.text;
				Debug.Log("Waiting For Order to Complete: " + (checkCount * waitcheck) + "sec");

				string[] param = { "method", "order_id" };
				string[] data = { "OrderInfo", id };


				CoroutineWithData orderRequest = new CoroutineWithData(this, APICALL(param, data));
				yield return orderRequest.coroutine;

				string returned = orderRequest.result as string;

				if (returned != null){
					returned = returned.Replace("\"", "");

					Debug.Log(returned);
					righttext.text = returned + "\n" + righttext.text;

					// Fields are positional: index 2 is type, index 3 start_amount and index 4 the
					// remaining amount.
					if (returned.Contains("success:1")){
						string[] split = returned.Split(',');

						string newamount = split[4];
						newamount = newamount.Replace("amount:", "");
						wtime = float.Parse(newamount);

						type = split[2];
						type = type.Replace("type:", "");

						amount = split[3];
						amount = amount.Replace("start_amount:", "");

						righttext.text = "start amount: " + amount + " amount remaining: " + newamount + " type:" + type + "\n" + righttext.text;
						Debug.Log("start amount: " + amount + " amount remaining: " + newamount + " type:" + type);

						// previousamount starts at -1, so the first successful poll never counts
						// as stalled.
						if (wtime == previousamount)
							checkCount++;

						previousamount = wtime;

						if (wtime > 0){
							righttext.text = "waiting... remainingamount:" + wtime + "\n" + righttext.text;
							Debug.Log("wait cycle continue, remainingamount:" + wtime);
						}

						if (wtime == 0 && amount != null){
							righttext.text = "order finished, start amount:" + amount + "\n" + righttext.text;
							Debug.Log("order finished, start amount:" + amount);
							yield return amount;
							running = false;
							yield break;
						}
					}else{
						righttext.text = "error\n" + righttext.text;
						yield return "0";
						running = false;
						yield break;
					}
				}else{
					righttext.text = "WAIT FOR ORDER ERROR NULL\n" + righttext.text;
					yield return "0";
					running = false;
					yield break;
				}

				yield return new WaitForSeconds(waitcheck);
			}
		}
	}

    /// <summary>
    /// A null or blank reply starts a fresh retrieveBalances right away and ends this one, with no
    /// delay or limit, until a reply arrives or the nonce error stops it.
    /// </summary>
    private IEnumerator retrieveBalances(){
        Debug.Log("retrieving wallet balances");
        lefttext.text = "retrieving wallet balances" + "\n" + lefttext.text;

		string[] empty = { "method" };
		string[] emptydata = { "getInfo" };

		CoroutineWithData infoRequest = new CoroutineWithData(this, APICALL(empty, emptydata));
		yield return infoRequest.coroutine;

		string returned = infoRequest.result as string;

		lefttext.text = returned + "\n" + lefttext.text;

		// A nonce error stops here and is not retried, since asking again would repeat it.
		if(returned != null && returned.ToLower().Contains("invalid nonce")){
			lefttext.text = "INVALID NONCE, SET A HIGHER NONCE VALUE" + "\n" + lefttext.text;
			yield break;
		}else if (returned == null){
			StartCoroutine(retrieveBalances());
			yield break;
		}else if (returned.Trim() == ""){
            StartCoroutine(retrieveBalances());
            yield break;
        }else{
            returned = returned.Replace("\"", "");
            SortFunds(returned);
        }

        yield return "completed get_balances";
    }

    /// <summary>
    /// Expects text containing "funds:{coin:value,...}" with the quotes already removed; only the
    /// part up to the first closing brace is read.
    /// </summary>
    IEnumerator set_wids(string returned){
        string[] fundsSplit = { "funds:{" };

        foreach (string entry in returned.Split(fundsSplit, System.StringSplitOptions.None)[1].Split('}')[0].Split(',')){
            string[] parts = entry.Split(':');
            string coin = parts[0];

            if (parts[1].Contains("E")){
                parts[1] = ExpandExponent(parts[1]);
            }

            // The value is parsed before the usd and rur skip, so a value that can't be parsed
            // there still throws.
            float value = float.Parse(parts[1]);

            if (coin == "usd" || coin == "rur")
                continue;

            // Takes one unit off the last printed decimal place: "0.123" builds "0.001" and
            // becomes 0.122, while a whole "5" becomes 4, so a balance of exactly 1 drops to 0.
            if (value > 0){
                string valueText = value.ToString();
                if (valueText.Contains("E")){
                    valueText = ExpandExponent(valueText);
                }

                //take off one unit of the last decimal place
                if (valueText.Contains(".")){
                    string[] decimals = valueText.Split('.');
                    string smallest = "0.";
                    int places = decimals[1].Length;

                    for (int i = 0; i < places; i++){
                        if (i != places - 1){
                            smallest += "0";
                        }else{
                            smallest += "1";
                        }
                    }

                    value -= float.Parse(smallest);
                }else{
                    value--;
                }
            }

            // A value that reaches zero or less removes the coin, or never adds it.
            if (balances.ContainsKey(coin)){
                if (value <= 0){
                    balances.Remove(coin);
                }else{
                    balances[coin] = value;
                }
            }else if (value > 0){
                balances.Add(coin, value);
            }
        }

        string current_balances = "";
		Dictionary<string, float> hold4 = new Dictionary<string, float>();
		//sort dictionary by value
		foreach (var item in balances.OrderBy(a => (-(a.Value)))){
			hold4.Add(item.Key, item.Value);

			string itemvalue = item.Value.ToString();
			if (itemvalue.Contains("E")){
				itemvalue = ExpandExponent(itemvalue);
			}

            current_balances += item.Key + "=" + itemvalue + " ; ";
        }
        balances = hold4;

		//get totalbalance
		float balToEth = 0;
		// Values each coin in h using its stored coin_h rate.
		foreach (var item in balances){
            if (storedValues.ContainsKey(item.Key + "_"+h))
                balToEth += balances[item.Key] * storedValues[item.Key + "_"+h];
        }
		foreach(string item in mainCoins){
			if(item != h){
				// Main coins that have no coin_h stored rate fall back to baseRates, so a coin is
				// not counted twice.
				if (balances.ContainsKey(item) && baseRates.ContainsKey(item) && !storedValues.ContainsKey(item + "_"+h)){
					balToEth += balances[item] * baseRates[item];

					string hold = (balances[item] * baseRates[item]).ToString();
					if (hold.Contains("E")){
						hold = ExpandExponent(hold);
					}

                    Debug.Log(item+": "+balances[item] +" * "+ baseRates[item] + " = " + hold);
                }
            }
        }
        // The h balance counts at face value.
        if (balances.ContainsKey(h))
            balToEth += balances[h];

        string tobase = balToEth.ToString();
		if (tobase.Contains("E")){
			tobase = ExpandExponent(tobase);
		}

		_totaltotalvalue = float.Parse(tobase);
		totalText.text = tobase + " "+h;

        Debug.Log("Balances: " + current_balances);
        lefttext.text = "Balances:\n" + current_balances + lefttext.text;

        Debug.Log("TOTALBALANCE:" + _totaltotalvalue.ToString());

		string runninglow = "";
		foreach (string item in mainCoins){
			//foreach item in comp check to see if exists in your wallet
			if (!balances.ContainsKey(item)){
				//doesnt exist in wallet, display error
				runninglow += item.ToUpper() + " wallet is EMPTY\n";
				continue;
			}

			float amount = balances[item];

			// doge is low at 10 or under, any other main coin at 0.0001 or under.
			if((item == "doge" && amount <= 10) || (item != "doge" && amount <= 0.0001f)){
				runninglow += item.ToUpper() + " is running LOW\n";
			}
		}

		if(runninglow != ""&& popupCheck){
			runninglow += "These Wallets are TOO LOW\nEach of these wallets should hold currency in order for the bot to work properly";

			openPopUp(runninglow, 0f);

			popupCheck = false;
		}

		// After one frame, set_comp runs with the updated balances.
		yield return new WaitForSeconds(0);
		set_comp();
    }
}
