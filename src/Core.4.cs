/*
 * For each queued trade string, buys a coin on one market and sells it on another market of the
 * same coin, using a single order-book request for both. Trade parses the entry and reads the
 * depth text by stripping and splitting strings. It picks the sell rate from the second market's
 * bids, walks the first market's asks up to the buy minimums, and trims the buy to a budget. It
 * then checks minimums, estimated profit and balances, posts buys per ask level and the bought
 * total as one sell through APICALL, and sends unfilled parts to reserves via addReserves. A mode
 * keyed by cryptoascensionmode replaces market-based sell pricing with a price ladder from u_pair,
 * and many rejections lower the coin's count in autolist.profitCount.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Linq;
using Facebook.Unity;
using System;

public partial class Core : MonoBehaviour
{
    /// <summary>
    /// Pair key in coin_currency form that turns on the price-ladder mode; it is compared against
    /// both legs of each trade, so the mode applies only when both legs name this same pair.
    /// </summary>
    private string cryptoascensionmode;
    /// <summary>
    /// Assigned at the start of each iteration, before any depth parsing; every later branch that
    /// differs by mode reads it.
    /// </summary>
    private bool cryptoascensionmodeenabled;
    /// <summary>
    /// Price ladders per pair key: index 0 is used as the lowest allowed buy rate, the last element
    /// as the highest, and Contains decides which ask rates count as ladder steps.
    /// </summary>
    private Dictionary<string, float[]> u_pair = new Dictionary<string, float[]>();
    /// <summary>
    /// Per currency, how many trades found no balance, or too little, in it; each such trade adds
    /// one.
    /// </summary>
    private Dictionary<string, int> errorbalances = new Dictionary<string, int>();

    /// <summary>
    /// Coroutine that handles the trade strings one at a time, yielding while network calls and
    /// waits run; each iteration either posts orders or reaches a continue that drops that trade
    /// and moves on to the next.
    /// </summary>
    IEnumerator Trade(List<string> trades) {
        righttext.text = "Starting Trades / Deals: " + trades.Count + "\n" + righttext.text;
        Debug.Log("Starting Trades / Deals: " + trades.Count);
        // With an empty list the loop below runs zero times and the routine goes straight to its
        // end message.
        if(trades == null || trades.Count == 0) {
            yield return null;
        }

        for (int tradependex = 0; tradependex < trades.Count; tradependex++) {
            righttext.text = "begin trade loop " + tradependex + " \n" + righttext.text;
            //reset all variables
            string tradingpair_left = "";
            string tradingpair_right = "";
            string base_right = "";
            // bidsUP collects the first market's ask levels, where the coin is bought, and
            // bidsDOWN the second market's bid levels, where it is sold; each is keyed by its raw
            // level text and holds {rate, quantity}.
            Dictionary<string, float[]> bidsUP = new Dictionary<string, float[]>();
            Dictionary<string, float[]> bidsDOWN = new Dictionary<string, float[]>();

            //get pairs and raw bids
            Debug.Log(trades[tradependex]);
            // Each entry is two coin_currency pairs joined by '/'. For "ltc_btc/ltc_usd" the coin
            // is ltc, the buy currency btc and the sell currency usd; the coin after '/' is not
            // read.
            string[] _tradingpairs = trades[tradependex].Split('/');
            string[] _tradingpair_left = _tradingpairs[0].Split('_');
            string[] _tradingpair_right = _tradingpairs[1].Split('_');
            tradingpair_left = _tradingpair_left[0];
            // An entry whose first pair has no underscore skips the whole body, so nothing is
            // logged or ordered for it.
            if (_tradingpair_left.Length > 1)
            {
                tradingpair_right = _tradingpair_left[1];
                base_right = _tradingpair_right[1];

                // Both legs must equal the mode key, so ladder mode only runs for entries such as
                // "ltc_btc/ltc_btc" when the key is "ltc_btc".
                if(tradingpair_left + "_" + tradingpair_right == cryptoascensionmode && tradingpair_left + "_" + base_right == cryptoascensionmode)
                {
                    cryptoascensionmodeenabled = true;
                }
                else
                {
                    cryptoascensionmodeenabled = false;
                }
                // A coin already held in Reserves is skipped unless doublesTick is on or ladder
                // mode is active.
                if(Reserves.ContainsKey(tradingpair_left) && !doublesTick.isOn && !cryptoascensionmodeenabled)
                {
                    lefttext.text = "Cannot Trade " + tradingpair_left + " because it's already in reserves\n" + lefttext.text;
                    continue;
                }
                righttext.text = "requesting asks/bids for:" + tradingpair_left + "_" + tradingpair_right + "-" + tradingpair_left + "_" + base_right + " \n" + righttext.text;


                // Both pairs go into one depth request joined with '-'; the wait on
                // getdepth.coroutine must finish before result is read.
                CoroutineWithData getdepth = new CoroutineWithData(this, HTTP_request(exchangeURIs[excNUM] + @"/api/3/depth/" + tradingpair_left + "_" + tradingpair_right + "-" + tradingpair_left + "_" + base_right));
                yield return getdepth.coroutine;

                string depthresult = getdepth.result as string;
                if (depthresult == null || depthresult.Trim() == "")
                {
                    continue;
                }
                // Quotes, braces and colons are stripped so the JSON becomes flat text that can be
                // cut apart on pair names, on "asks" and "bids", and on "],[" between levels.
                depthresult = depthresult.Replace("\"", "");
                depthresult = depthresult.Replace("{", "");
                depthresult = depthresult.Replace("}", "");
                depthresult = depthresult.Replace(":", "");
                string[] depthsplitter;
                // Normally the text is split on the second pair's name, so index 0 holds the first
                // pair's section and index 1 the second's. In ladder mode both legs are the same
                // pair, so its name is removed and a split on "bids" leaves asks in index 0 and
                // bids in index 1.
                if (!cryptoascensionmodeenabled)
                {
                    depthsplitter = new[] { tradingpair_left + "_" + base_right };
                }
                else
                {
                    depthresult = depthresult.Replace(tradingpair_left + "_" + base_right, "");
                    depthsplitter = new[] { "bids" };
                }
                string[] fulldepth = depthresult.Split(depthsplitter, System.StringSplitOptions.None);
                righttext.text = "Pre-Trading " + tradingpair_left + "_" + tradingpair_right + " > " + tradingpair_left + "_" + base_right + "\n" + righttext.text;

                //get minimums
                if (!minimumOrder.ContainsKey(tradingpair_left + "_" + tradingpair_right))
                {
                    // A pair with no minimum entry is seeded with a default minimum total of 10
                    // for doge and 0.0001 otherwise, and get_minInfo(true) then runs before the
                    // entry is read.
                    float[] minordervalues = new float[0];
                    if (tradingpair_right == "doge")
                    {
                        minordervalues = new float[] {0f,0f,0f,10f};
                    }
                    else
                    {
                        minordervalues = new float[]{0f,0f,0f,0.0001f};
                    }

                    minimumOrder.Add(tradingpair_left + "_" + tradingpair_right, minordervalues);
                    CoroutineWithData getminimumorders = new CoroutineWithData(this, get_minInfo(true));
                    yield return getminimumorders.coroutine;
                }

                // Minimum arrays are read as [0] lowest rate, [2] lowest quantity and [3] lowest
                // total (rate times quantity); index 1 is not used here.
                float[] myminimumOrder = minimumOrder[tradingpair_left + "_" + tradingpair_right];

                // The same seeding applies to the sell pair, keyed by coin and sell currency.
                if (!minimumOrder.ContainsKey(tradingpair_left + "_" + base_right))
                {
                    float[] minordervalues = new float[0];
                    if (base_right == "doge")
                    {
                        minordervalues = new float[] {0f,0f,0f,10f};
                    }
                    else
                    {
                        minordervalues = new float[] {0f,0f,0f,0.0001f};
                    }
                    minimumOrder.Add(tradingpair_left + "_" + base_right, minordervalues);
                    CoroutineWithData getminimumorders = new CoroutineWithData(this, get_minInfo(true));
                    yield return getminimumorders.coroutine;
                }

                float[] mybaseminimumOrder = minimumOrder[tradingpair_left + "_" + base_right];

                //split bids
                righttext.text = "Minimums Found\n" + righttext.text;
                // Without a split marker there is no second section, and reading fulldepth[1]
                // below would fail.
                if (fulldepth.Length < 2)
                {
                    righttext.text = "splitstring error\n" + righttext.text;
                    continue;
                }

                // In normal mode the second section must contain its asks block, otherwise the
                // response is treated as broken.
                if(!fulldepth[1].Contains("asks") && !cryptoascensionmodeenabled)
                {
                    Debug.Log("Depth Downloading Error");
                    righttext.text = "Depth Downloading Error\n" + righttext.text;
                    continue;
                }

                
                string[] _bidsUP = new string[0];
                if(!cryptoascensionmodeenabled)
                {
                    // Removing "asks" and splitting on "bids" leaves the second market's asks in
                    // index 0 and its bids in index 1; only the bids are used.
                    fulldepth[1] = fulldepth[1].Replace("asks", "");
                    _bidsUP = fulldepth[1].Split(new[] { "bids" }, System.StringSplitOptions.None);
                    if (_bidsUP.Length < 2)
                    {
                        righttext.text = "RIGHT.length error\n" + righttext.text;
                        continue;
                    }
                }
                else
                {
                    fulldepth[1] = fulldepth[1].Replace("bids", "");
                }

                string[] _bidsDOWN = new string[0];
                if(!cryptoascensionmodeenabled)
                {
                    // Splitting on "],[" gives one string per level; the first and last still
                    // carry stray brackets, which the parsing loop removes.
                    _bidsDOWN = _bidsUP[1].Split(new[] { "],[" }, System.StringSplitOptions.None);
                }
                else
                {
                    _bidsDOWN = fulldepth[1].Split(new[] { "],[" }, System.StringSplitOptions.None);
                }

                //get buy lowest / sell highest
                float highestBidDownRate = 0f; float highestBidDownQTY = 0f;
                // Once a usable bid is found, checkHighestBid stops the summing, so the totals
                // cover only bids up to and including that one.
                bool checkHighestBid = false;
                // As the posted orders show, rateBuyOrder ends up as the rate of the sell order
                // and rateSellOrder as its quantity.
                string rateBuyOrder = "0";
                string rateSellOrder = "0";
                // Walks the sell market's bids in response order, summing value and quantity. The
                // first bid whose rate and quantity meet the minimums, and at which the running
                // value reaches the minimum total, sets the sell rate. With a minimum total of
                // 0.0001, bids [0.5, 0.0001] then [0.49, 0.001] give running values 0.00005 and
                // then 0.00054, so the rate becomes 0.49.
                for (int h = 0; h < _bidsDOWN.Length; h++)
                {
                    if(checkHighestBid == false)
                    {
                        string _temp = _bidsDOWN[h];
                        if (_temp.Contains("[")) { _temp = _temp.Replace("[", ""); }
                        if (_temp.Contains("]")) { _temp = _temp.Replace("]", ""); }
                        string[] _onebid = _temp.Split(',');
                        // Fragments without a comma, such as a piece holding no level, are
                        // skipped.
                        if (_onebid.Length > 1)
                        {
                            bidsDOWN.Add(_bidsDOWN[h], new float[2]);
                            bidsDOWN[_bidsDOWN[h]][0] = float.Parse(_onebid[0]);
                            bidsDOWN[_bidsDOWN[h]][1] = float.Parse(_onebid[1]);

                            highestBidDownRate += float.Parse(_onebid[0]) * float.Parse(_onebid[1]);
                            highestBidDownQTY += float.Parse(_onebid[1]);
                            if (!(bidsDOWN[_bidsDOWN[h]][0] < mybaseminimumOrder[0]) && !(bidsDOWN[_bidsDOWN[h]][1] < mybaseminimumOrder[2]) && !(highestBidDownRate < mybaseminimumOrder[3]))
                            {
                                rateBuyOrder = _onebid[0];
                                checkHighestBid = true;
                            }
                        }
                    }
                }

                // In ladder mode the sell rate starts as the first ladder price times
                // ascensionCAMultipler, and the bid quantity is set very large so the bid-side
                // quantity cap does not apply.
                if(cryptoascensionmodeenabled)
                {
                    rateBuyOrder = (u_pair[cryptoascensionmode][0]*ascensionCAMultipler).ToString();
                    highestBidDownQTY = 1e19f;
                }
                // This is a placeholder until the bought amount is known.
                rateSellOrder = highestBidDownQTY.ToString();
                // With no bid value there is nothing to sell into, except in ladder mode, where
                // bids are not used.
                if (highestBidDownRate <= 0f && !cryptoascensionmodeenabled) { righttext.text = "No " + tradingpair_left + " Buy Orders to sell to\n" + righttext.text; continue; }

                //sort bidsDOWN
                string prelog_1 = "";
                Dictionary<string, float[]> sortedbidsDOWN = new Dictionary<string, float[]>();

                // Rebuilds the bids into a new Dictionary ordered by rate, lowest first; the later
                // walk over bidsDOWN reads them in this enumeration order.
                foreach (KeyValuePair<string, float[]> kvp in from kvp in bidsDOWN orderby kvp.Value[0] ascending select kvp)
                {
                    sortedbidsDOWN.Add(kvp.Key, kvp.Value);
                    prelog_1 += kvp.Value[0]+"\n";
                }
                Debug.Log("SORT BUY LIST: "+prelog_1);
                bidsDOWN = sortedbidsDOWN;

                //get sell data 
                fulldepth[0] = fulldepth[0].Replace(tradingpair_left + "_" + tradingpair_right, "");
                // After the first pair's name and "asks" are removed, splitting on "bids" leaves
                // that market's asks in index 0.
                fulldepth[0] = fulldepth[0].Replace("asks", "");
                string[] _bidsUP2 = new string[0];
                if(!cryptoascensionmodeenabled)
                {
                    _bidsUP2 = fulldepth[0].Split(new[] { "bids" }, System.StringSplitOptions.None);
                }
                string[] _bidsDOWN2 = new string[0];
                if(!cryptoascensionmodeenabled)
                {
                    _bidsDOWN2 = _bidsUP2[0].Split(new[] { "],[" }, System.StringSplitOptions.None);
                }
                else
                {
                    _bidsDOWN2 = fulldepth[0].Split(new[] { "],[" }, System.StringSplitOptions.None);
                }

                bool checkpricepoint = false;
                float sortBuyTotalRate = 0f; float sortBuyTotalQTY = 0f;
                // Walks the buy market's asks, adding each level to bidsUP and to the running
                // value and quantity. It stops at the first level that passes every check: the buy
                // minimums, enough total quantity to meet the sell minimum at the chosen sell
                // rate, and, in ladder mode, a rate that is a ladder price. Levels that fail a
                // check roll over into the next one.
                for (int h = 0; h < _bidsDOWN2.Length; h++)
                {
                    if(checkpricepoint == false)
                    {
                        string _temp = _bidsDOWN2[h];
                        if (_temp.Contains("[")) { _temp = _temp.Replace("[", ""); }
                        if (_temp.Contains("]")) { _temp = _temp.Replace("]", ""); }
                        string[] _onebid = _temp.Split(',');
                        if (_onebid.Length > 1)
                        {
                            if(!checkpricepoint)
                            {
                                bidsUP.Add(_bidsDOWN2[h], new float[2]);
                                // In ladder mode an ask above the top ladder price ends the walk;
                                // its entry was already added and stays at rate and quantity zero.
                                if(cryptoascensionmodeenabled && float.Parse(_onebid[0]) > u_pair[cryptoascensionmode][u_pair[cryptoascensionmode].Length-1])
                                {
                                    checkpricepoint = true;
                                }
                                else
                                {
                                    bidsUP[_bidsDOWN2[h]][0] = float.Parse(_onebid[0]);
                                    bidsUP[_bidsDOWN2[h]][1] = float.Parse(_onebid[1]);

                                    sortBuyTotalRate += float.Parse(_onebid[0]) * float.Parse(_onebid[1]);
                                    sortBuyTotalQTY += float.Parse(_onebid[1]);

                                    // In ladder mode asks below the first ladder price are still
                                    // summed but cannot end the walk.
                                    if(cryptoascensionmodeenabled && bidsUP[_bidsDOWN2[h]][0] < u_pair[cryptoascensionmode][0])
                                    {
                                        continue;
                                    }

                                    if (bidsUP[_bidsDOWN2[h]][0] < myminimumOrder[0] || bidsUP[_bidsDOWN2[h]][1] < myminimumOrder[2] || sortBuyTotalRate < myminimumOrder[3])
                                    {
                                        righttext.text = "buy amount is below buy minimum, add (" + (myminimumOrder[3] - sortBuyTotalRate) + ") to next bid\n" + righttext.text;
                                    }
                                    else if(sortBuyTotalQTY * float.Parse(rateBuyOrder) < mybaseminimumOrder[3])
                                    {
                                        righttext.text = sortBuyTotalQTY + " " + tradingpair_left + " isn't enough to sell, roll over to next bid\n" + righttext.text;
                                    }
                                    else if (!cryptoascensionmodeenabled || u_pair[cryptoascensionmode].Contains(float.Parse(_onebid[0])))
                                    {
                                        checkpricepoint = true;
                                    }
                                }
                            }
                        }
                    }
                }

                //sort bidsUP
                string prelog_2 = "";
                Dictionary<string, float[]> sortedbidsUP = new Dictionary<string, float[]>();

                // Asks are sorted by rate, lowest first, so the trimming below can drop levels
                // from the highest rate down.
                foreach (KeyValuePair<string, float[]> kvp in from kvp in bidsUP orderby kvp.Value[0] ascending select kvp)
                {
                    sortedbidsUP.Add(kvp.Key, kvp.Value);
                    prelog_2 += kvp.Value[0]+"\n";
                }
                Debug.Log("SORT SELL LIST: "+prelog_2);
                bidsUP = sortedbidsUP;

                // If no level passed every check, no buy is placed.
                if(!checkpricepoint)
                {
                    righttext.text = "No Sell Orders\n" + righttext.text;
                    continue;
                }

                //calculate buy order
                float sortbaseLowestRate = 0f;
                // Despite its name, this collects the highest rate among the kept asks, the price
                // that covers every level.
                foreach (KeyValuePair<string, float[]> kvp in bidsUP)
                {
                    if(kvp.Value[0] > sortbaseLowestRate)
                    {
                        sortbaseLowestRate = kvp.Value[0];
                    }
                }

                // The budget starts at maxBuyAmount and is converted into the buy currency by
                // dividing by that currency's entry in baseRates; a currency with no rate skips
                // the trade.
                float maxbase = maxBuyAmount;
                if(tradingpair_right != h)
                {
                    if(!baseRates.ContainsKey(tradingpair_right))
                    {
                        Debug.Log("!bases.ContainsKey("+tradingpair_right+")");
                        continue;
                    }
                    float converton = baseRates[tradingpair_right];
                    maxbase = maxBuyAmount / converton;
                    Debug.Log("Converted maxBuyAmount " + maxbase + " " + tradingpair_right);
                }

                // The budget is capped at the balance in the buy currency, and then 0.2 percent is
                // taken off. With maxBuyAmount 100, a rate of 50 and a balance of 1.5, the budget
                // goes to 2, then 1.5, then 1.497.
                if (balances.ContainsKey(tradingpair_right) && maxbase > balances[tradingpair_right])
                {
                    maxbase = balances[tradingpair_right];
                }

                maxbase = maxbase - (maxbase * 0.002f);

                Debug.Log("wants to buy: "+sortBuyTotalQTY +" " + tradingpair_left + " at "+sortbaseLowestRate+" = "+sortBuyTotalRate+ " " + tradingpair_right);

                // Trimming starts at the highest-rate level. For each level, the value of all
                // cheaper levels is subtracted from the budget; any leftover becomes that level's
                // new quantity, otherwise the level is zeroed, and the index moves down. Levels
                // [1,1], [2,1], [3,1] with a total of 6 and a budget of 4: the cheaper levels cost
                // 3, so the top level keeps 1/3, the total becomes 4 and the loop ends.
                int bidsUPcount = bidsUP.Count - 1;
                // When trimming is needed, the top rate is rebuilt only from levels that keep a
                // quantity.
                if(sortBuyTotalRate > maxbase)
                {
                    sortbaseLowestRate = 0f;
                }

                //indexing buy
                while (sortBuyTotalRate > maxbase)
                {
                    float indexvalbid = 0f;
                    string tempDictionary_bidsUPkey = "";
                    KeyValuePair<string, float[]> tempDictionary_bidsUP = bidsUP.ElementAt(bidsUPcount);
                    tempDictionary_bidsUPkey = tempDictionary_bidsUP.Key;
                    int g = 0;
                    foreach (KeyValuePair<string, float[]> kvp in bidsUP)
                    {
                        if (g >= bidsUPcount) { break; }
                        indexvalbid += kvp.Value[0] * kvp.Value[1];
                        g++;
                    }
                    float excessBid = maxbase - indexvalbid;

                    if (excessBid > 0f)
                    {
                        Debug.Log(maxbase + " - " + indexvalbid + " = WC: " + excessBid + " " + tradingpair_right + "  index:" + bidsUPcount + " totalspend: " + sortBuyTotalRate);
                        // Zero-second waits only hand control back for a frame.
                        yield return new WaitForSeconds(0f);

                        float lastrate = bidsUP[tempDictionary_bidsUPkey][0];
                        float newqty = excessBid / lastrate;
                        if (lastrate > sortbaseLowestRate)
                        {
                            sortbaseLowestRate = lastrate;
                        }
                        Debug.Log(bidsUP[tempDictionary_bidsUPkey][1] + " -> " + newqty);
                        yield return new WaitForSeconds(0f);

                        bidsUP[tempDictionary_bidsUPkey][1] = newqty;
                        float newtotalrate = 0f;
                        float newtotalqty = 0f;
                        foreach (KeyValuePair<string, float[]> kvp in bidsUP)
                        {
                            newtotalrate += kvp.Value[0] * kvp.Value[1];
                            newtotalqty += kvp.Value[1];
                        }
                        sortBuyTotalRate = newtotalrate;
                        sortBuyTotalQTY = newtotalqty;
                        Debug.Log("NEW " + tradingpair_left.ToUpper() + " qty " + sortBuyTotalQTY + " = " + sortBuyTotalRate + " " + tradingpair_right);
                        yield return new WaitForSeconds(0f);
                    }
                    else
                    {
                        bidsUP[tempDictionary_bidsUPkey][1] = 0f;
                    }

                    // The loop stops once every level has been visited, even if the total still
                    // exceeds the budget.
                    bidsUPcount--;
                    if (bidsUPcount < 0) { break; }
                }
                
                // The buy quantity and the top buy rate are turned into strings here for order
                // text and logging.
                string buyOrdersQTY = sortBuyTotalQTY.ToString();
                string bestrateBuyOrder2 = sortbaseLowestRate.ToString();
                //Determine rate of SELLING order to BUYER

                if(cryptoascensionmodeenabled)
                {
                    Debug.Log("rateBuyOrder: "+rateBuyOrder);
                    // In ladder mode the sell rate becomes the ladder price one step above the top
                    // buy rate, or that rate times ascensionCAMultipler when it is the last step.
                    // With ladder {1, 2, 3} and a top buy rate of 2 it becomes 3. If the buy rate
                    // is not on the ladder, the rate stays "0". The sell quantity is the whole buy
                    // quantity.
                    rateBuyOrder = "0";
                    float[] _ascensionPricesArray = u_pair[cryptoascensionmode];
                    for(int a = 0; a < _ascensionPricesArray.Length; a++)
                    {
                        if(_ascensionPricesArray[a] == sortbaseLowestRate && a+1 < _ascensionPricesArray.Length)
                        {
                            rateBuyOrder = _ascensionPricesArray[a+1].ToString();
                            Debug.Log("new rateBuyOrder: "+rateBuyOrder);
                            break;
                        }
                        else if(_ascensionPricesArray[a] == sortbaseLowestRate && a+1 >= _ascensionPricesArray.Length)
                        {
                            rateBuyOrder = (sortbaseLowestRate*ascensionCAMultipler).ToString();
                            Debug.Log("new rateBuyOrder: "+rateBuyOrder);
                            break;
                        }
                    }
                    rateSellOrder = buyOrdersQTY;
                    highestBidDownRate = float.Parse(rateBuyOrder) * sortBuyTotalQTY;
                }

                // Most rejections from here on lower the coin's profitCount by 12 when the coin
                // has an entry.
                if (sortBuyTotalRate < myminimumOrder[3])
                {
                    righttext.text = "BUYING total is below the MINIMUM buy total\n" + righttext.text;
                    Debug.Log("BUYING total is below the MINIMUM buy total");
                    if(autolist.profitCount.ContainsKey(tradingpair_left))
                    {
                        int currentprofitcount = autolist.profitCount[tradingpair_left];
                        currentprofitcount -= 12;
                        autolist.profitCount[tradingpair_left] = currentprofitcount;
                    }
                    continue;
                }
                
                // When the bids can take more coin than will be bought, the bids are walked until
                // their quantity first exceeds the buy quantity. The walked quantity's excess is then
                // taken off the last bid counted, and the sell total is recomputed up to and
                // including that bid.
                if (highestBidDownQTY > sortBuyTotalQTY && !cryptoascensionmodeenabled)
                {
                    Debug.Log("Adjusting BuyOrdersQTY");
                    highestBidDownQTY = 0f;
                    string sortbaselowestkey = "";
                    foreach (KeyValuePair<string, float[]> value_d in bidsDOWN)
                    {
                        if (highestBidDownQTY > sortBuyTotalQTY)
                        {
                            break;
                        }
                        highestBidDownQTY += value_d.Value[1];
                        sortbaselowestkey = value_d.Key;
                        Debug.Log(" buy qty " + highestBidDownQTY + "/ sell qty " + sortBuyTotalQTY + " index:" + bidsUPcount);
                        yield return new WaitForSeconds(0.1f);
                    }
                    // With bid quantities 1, 2 and 3 against a buy of 2.5, the walk stops once the
                    // sum reaches 3, with the second bid as the last counted, and that bid drops
                    // from 2 to 1.5.
                    if(sortbaselowestkey != "")
                    {
                        bidsDOWN[sortbaselowestkey][1] -= highestBidDownQTY - sortBuyTotalQTY;
                    }

                    //sell recalculation:
                    highestBidDownQTY = 0f;
                    highestBidDownRate = 0f;
                    foreach (KeyValuePair<string, float[]> value_d in bidsDOWN)
                    {
                        highestBidDownRate += value_d.Value[0] * value_d.Value[1];
                        highestBidDownQTY += value_d.Value[1];
                        Debug.Log("BuyOrdersQTY " + highestBidDownQTY + "/ sellOrdersQTY " + sortBuyTotalQTY + " | BuyOrdersTotal " + highestBidDownRate);
                        yield return new WaitForSeconds(0.1f);
                        if (value_d.Key == sortbaselowestkey) { break; }
                    }
                }

                // In ladder mode this check is skipped, because the sell total was set from the
                // ladder.
                if (highestBidDownRate < mybaseminimumOrder[3] && !cryptoascensionmodeenabled)
                {
                    string EEEcheck = highestBidDownRate.ToString();
                    // Float strings in E notation are passed through ExpandExponent before
                    // display.
                    if(EEEcheck.Contains("E")) { EEEcheck = ExpandExponent(EEEcheck); }

                    righttext.text = "SELLING total (" + EEEcheck + ") is below the MINIMUM total (" + mybaseminimumOrder[3] + ")\n" + righttext.text;
                    Debug.Log("SELLING total (" + EEEcheck + ") is below the MINIMUM total (" + mybaseminimumOrder[3] + ")");
                    if(autolist.profitCount.ContainsKey(tradingpair_left))
                    {
                        int currentprofitcount = autolist.profitCount[tradingpair_left];
                        currentprofitcount -= 12;
                        autolist.profitCount[tradingpair_left] = currentprofitcount;
                    }
                    continue;
                }

                //calculate estimated profit:
                float profitPerc = calcProfit(tradingpair_right, base_right, sortBuyTotalRate, highestBidDownRate);
                // calcProfit receives both currencies, the buy spend and the sell total, and its
                // result is shown with a percent sign in the trade log; negative infinity is
                // reported as a max buy amount that is too low.
                if(profitPerc == Mathf.NegativeInfinity)
                {
                    lefttext.text = "INCREASE MAX BUY AMOUNT\n" + lefttext.text;
                    righttext.text = "INCREASE MAX BUY AMOUNT\n" + righttext.text;
                    if(autolist.profitCount.ContainsKey(tradingpair_left))
                    {
                        int currentprofitcount = autolist.profitCount[tradingpair_left];
                        currentprofitcount -= 12;
                        autolist.profitCount[tradingpair_left] = currentprofitcount;
                    }
                    righttext.text = "CANCELED TRADE, your max buy amount is too low\n" + righttext.text; continue;
                }
                // A result under f cancels the trade.
                if(profitPerc < f)
                {
                    if(autolist.profitCount.ContainsKey(tradingpair_left))
                    {
                        int currentprofitcount = autolist.profitCount[tradingpair_left];
                        currentprofitcount -= 12;
                        autolist.profitCount[tradingpair_left] = currentprofitcount;
                    }
                    righttext.text = "CANCELED TRADE, recalculated profit too low\n" + righttext.text; continue;
                }

                //check your balance for buy amount
                if(!balances.ContainsKey(tradingpair_right))
                {
                    // With no balance in the buy currency, a transfer is tried only when the
                    // profit exceeds 0.61 and transfersTick is on; the trade goes ahead only if
                    // Transfer's result parses to at least the spend.
                    if(profitPerc > 0.61f && transfersTick.isOn)
                    {
                        Debug.Log("!balances.Contains["+tradingpair_right+"], attemp transfer");
                        CoroutineWithData getbalanceEXT1 = new CoroutineWithData(this, Transfer("", tradingpair_right, sortBuyTotalRate));
                        yield return getbalanceEXT1.coroutine;
                        if(!(float.Parse(getbalanceEXT1.result as string) >= sortBuyTotalRate))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        righttext.text = "You Do Not Have Any " + tradingpair_right.ToUpper() + "\n" + righttext.text;
                        lefttext.text = "You Do Not Have Any " + tradingpair_right.ToUpper() + "\n" + lefttext.text;
                        if(!errorbalances.ContainsKey(tradingpair_right))
                        {
                            errorbalances.Add(tradingpair_right, 1);
                        }
                        else
                        {
                            int _currentval = errorbalances[tradingpair_right];
                            _currentval++;
                            errorbalances[tradingpair_right] = _currentval;
                        }
                        if(autolist.profitCount.ContainsKey(tradingpair_left))
                        {
                            int currentprofitcount = autolist.profitCount[tradingpair_left];
                            currentprofitcount -= 12;
                            autolist.profitCount[tradingpair_left] = currentprofitcount;
                        }
                        continue;
                    }
                }

                //check your balances and buy
                if(balances[tradingpair_right] < sortBuyTotalRate)
                {
                    // The same transfer rule applies when the balance exists but is under the
                    // spend; otherwise the trade is dropped. errorbalances counts both cases.
                    righttext.text = balances[tradingpair_right] + " Balance is less than " + sortBuyTotalRate + "\n" + righttext.text;
                    if(!errorbalances.ContainsKey(tradingpair_right))
                    {
                        errorbalances.Add(tradingpair_right, 1);
                    }
                    else
                    {
                        int _currentval = errorbalances[tradingpair_right];
                        _currentval++;
                        errorbalances[tradingpair_right] = _currentval;
                    }
                    if(profitPerc > 0.61f && transfersTick.isOn)
                    {
                        Debug.Log("balances["+ tradingpair_right +"]  < totalspend, attemp transfer");
                        CoroutineWithData getbalanceEXT1 = new CoroutineWithData(this, Transfer("", tradingpair_right, sortBuyTotalRate));
                        yield return getbalanceEXT1.coroutine;
                        if(float.Parse(getbalanceEXT1.result as string) < sortBuyTotalRate)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                //check if is within range (approval rating)
                float approvalBaseLowestRate = float.Parse(bestrateBuyOrder2);
                Math.Round(approvalBaseLowestRate,8);
                bestrateBuyOrder2 = approvalBaseLowestRate.ToString();
                float approvalTotalQTY = float.Parse(buyOrdersQTY);
                Math.Round(approvalTotalQTY,8);
                buyOrdersQTY = approvalTotalQTY.ToString();
                // ExpandExponent keeps the order and log strings free of E notation.
                if(buyOrdersQTY.Contains("E")) {
                    buyOrdersQTY = ExpandExponent(buyOrdersQTY);
                }
                if(bestrateBuyOrder2.Contains("E")) {
                    bestrateBuyOrder2 = ExpandExponent(bestrateBuyOrder2);
                }
                if(rateSellOrder.Contains("E")) {
                    rateSellOrder = ExpandExponent(rateSellOrder);
                }
                if(rateBuyOrder.Contains("E")) {
                    rateBuyOrder = ExpandExponent(rateBuyOrder);
                }
                // Log lines are prepended, so after these lines the BUYING line shows first, then
                // the TRADE/BUY line, then SELL.
                righttext.text = "SELL " + tradingpair_left + "_" + base_right + " at " + rateBuyOrder + " X " + rateSellOrder + "qty = " + highestBidDownRate + "\n\n" + righttext.text;
                righttext.text = "\nTRADE:\nBUY " + tradingpair_left + "_" + tradingpair_right + " at " + bestrateBuyOrder2 + " X " + buyOrdersQTY + "qty = " + sortBuyTotalRate + "\n" + righttext.text;
                Debug.Log("BUY " + tradingpair_left + "_" + tradingpair_right + " at " + bestrateBuyOrder2 + " X " + buyOrdersQTY + "qty = " + sortBuyTotalRate + "\nSELL " + tradingpair_left + "_" + base_right + " at " + rateBuyOrder + " X " + rateSellOrder + "qty = " + highestBidDownRate); 
                righttext.text = "BUYING: " + tradingpair_left + " -> " + buyOrdersQTY + " qty X " + bestrateBuyOrder2 + " max rate = " + sortBuyTotalRate + " " + tradingpair_right + "\n" + righttext.text;
                Debug.Log("BUYING: " + tradingpair_left + " " + buyOrdersQTY + " qty X " + bestrateBuyOrder2 + " max rate = " + sortBuyTotalRate + " " + tradingpair_right);

                // In ladder mode the top buy rate must lie within the ladder. Below the first
                // price, a message asks to raise the max buy amount if the spend is under the
                // balance; otherwise more funds are asked for, or transferred under the same rule
                // as above, and BlockROM or BlockAllTrades stop that transfer. Above the last
                // price the trade is dropped.
                if(cryptoascensionmodeenabled)
                {
                    if(float.Parse(bestrateBuyOrder2) < u_pair[cryptoascensionmode][0] || float.Parse(bestrateBuyOrder2) > u_pair[cryptoascensionmode][u_pair[cryptoascensionmode].Length-1])
                    {
                        Debug.Log("rate ("+ bestrateBuyOrder2 + ") is not within range");
                        if(float.Parse(bestrateBuyOrder2) < u_pair[cryptoascensionmode][0])
                        {
                            if(sortBuyTotalRate < balances[tradingpair_right])
                            {
                                lefttext.text = "INCREASE MAX BUY AMOUNT\n" + lefttext.text;
                                righttext.text = "INCREASE MAX BUY AMOUNT\n" + righttext.text;
                                audiosource.PlayOneShot(errorSFX);
                                continue;
                            }
                            else
                            {
                                lefttext.text = "ADD MORE " + tradingpair_right + "\n" + lefttext.text;
                                righttext.text = "ADD MORE " + tradingpair_right + "\n" + righttext.text;
                                Debug.Log("ADD MORE " + tradingpair_right);
                                if(profitPerc > 0.61f && transfersTick.isOn)
                                {
                                    if (BlockROM.isOn || BlockAllTrades.isOn)
                                    {
                                        continue;
                                    }
                                    Debug.Log("total spend > balances["+tradingpair_right+"], attempting transfer");
                                    CoroutineWithData getbalanceEXT2 = new CoroutineWithData(this, Transfer("", tradingpair_right, sortBuyTotalRate));
                                    yield return getbalanceEXT2.coroutine;
                                    if(float.Parse(getbalanceEXT2.result as string) < sortBuyTotalRate)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    audiosource.PlayOneShot(errorSFX);
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                
                //final trade section

                //Start Buying until order is finished and move on
                string[] __method2 = new string[] { "method", "pair", "type", "rate", "amount" };
                // Sums the quantities counted as bought across all levels; it later becomes the
                // sell quantity.
                float totalbuyqty = 0f;
                // Carries the quantity of a level too small to post into the next level.
                float totalexecuted_buy_ONLYqty = 0f;

                // Every surviving ask level is posted as its own buy at that level's rate and
                // size. A level whose rate*qty is under the minimum total is not posted, and its
                // quantity is added to the next level's, which is bought at that higher rate.
                foreach (KeyValuePair<string, float[]> value_d in bidsUP)
                {
                    // With a minimum total of 0.0001, a level [0.001, 0.05] worth 0.00005 is
                    // skipped, and its 0.05 is added to the next level's quantity.
                    value_d.Value[1] += totalexecuted_buy_ONLYqty;

                    if(value_d.Value[0] * value_d.Value[1] < myminimumOrder[3]) { totalexecuted_buy_ONLYqty = value_d.Value[1];
                    continue; } else { totalexecuted_buy_ONLYqty = 0f; }

                    // The field names in __method2 pair by position with these values in the
                    // APICALL request.
                    string[] __param2 = new string[] { "Trade", tradingpair_left + "_" + tradingpair_right, "buy", value_d.Value[0].ToString(), value_d.Value[1].ToString()};
                    CoroutineWithData getposttrade = new CoroutineWithData(this, APICALL(__method2, __param2));
                    yield return getposttrade.coroutine;

                    // APICALL's result is read as text with quotes removed; any "error" in it
                    // skips this level without counting a buy.
                    string _error = getposttrade.result as string;
                    _error = _error.Replace("\"", "");
                    Debug.Log("BUY RESULT: " + _error);
                    if(_error.ToLower().Contains("error"))
                    {
                        righttext.text = _error + "\n" + righttext.text;
                        audiosource.PlayOneShot(errorSFX);
                        LogTrade("Failed to Buy "+ tradingpair_left + "_" + tradingpair_right + " for " + value_d.Value[0], false);
                        continue;
                    }
                    // SortFunds receives the whole response whenever it contains a funds part.
                    if(_error.Contains("funds:"))
                    {
                        SortFunds(_error);
                    }

                    string[] _splithitBUY = _error.Split(new[] {"funds:"}, System.StringSplitOptions.None);
                    righttext.text = _splithitBUY[0] + "\n" + righttext.text;

                   
                    // The third comma-separated field is read as the remaining amount and the
                    // fourth as the order id, once their labels are removed.
                    string[] _splittedbuystring = _error.Split(',');
                    float _amountremains = float.Parse(_splittedbuystring[2].Replace("remains", "").Replace(":", ""));
                    
                    righttext.text = "Still Buying: " + _amountremains + "\n" + righttext.text;

                    // A partly filled order is waited on through timerSellReserves. A positive
                    // result counts as bought, zero adds the level's rate to reserves, and null
                    // only logs a failure.
                    if(_amountremains > 0f)
                    {
                        //not finished wait
                        string _orderid = _splittedbuystring[3];
                        _orderid = _orderid.Replace("order_id:", "");
                        righttext.text = "Wait For Order: " + _orderid + "\n" + righttext.text;
                        CoroutineWithData getbuycheckerfordebug = new CoroutineWithData(this, timerSellReserves(_orderid));
                        yield return getbuycheckerfordebug.coroutine;
                        string _tryagain = getbuycheckerfordebug.result as string;

                        righttext.text = "WaitForOrder returned: " + _tryagain + "\n" + righttext.text;


                        if(_tryagain != null)
                        {
                            if(float.Parse(_tryagain) > 0f)
                            {
                                righttext.text = _tryagain + "\n" + righttext.text;
                                //successfully bought in multiple orders(or the remaining part)
                                totalbuyqty += float.Parse(_tryagain);
                                LogTrade("Bought " + _tryagain + " " + tradingpair_left + "_" + tradingpair_right + " for " + value_d.Value[0]+ " + " + (value_d.Value[0] * value_d.Value[1]), true);
                                audiosource.PlayOneShot(dingSFX);
                            }
                            else
                            {
                                righttext.text = "No Success, Add To Reserves\n" + righttext.text;
                                addReserves(tradingpair_left, tradingpair_right, value_d.Value[0].ToString());
                                LogTrade("Failed to Buy "+ tradingpair_left + "_" + tradingpair_right + " for " + value_d.Value[0] + " Added " + (value_d.Value[1]-float.Parse(_tryagain))+ " to Reserves", false);
                                audiosource.PlayOneShot(errorSFX);
                                continue;
                            }
                        }
                        else
                        {
                            righttext.text = "RETURNED NULL \n" + righttext.text;
                            LogTrade("Failed to Buy "+ tradingpair_left + "_" + tradingpair_right + " for " + value_d.Value[0], false);
                            audiosource.PlayOneShot(errorSFX);
                            continue;
                        }
                        
                    }
                    else
                    {
                        LogTrade("Bought " + buyOrdersQTY + " " + tradingpair_left + "_" + tradingpair_right + " for " + value_d.Value[0] + " + " + (value_d.Value[0] * value_d.Value[1]), true);
                        audiosource.PlayOneShot(dingSFX);
                        // A fully filled order counts the whole quantity of the level.
                        totalbuyqty += value_d.Value[1];
                    }

                    if (value_d.Value[1] == 0f)
                    {
                        righttext.text = "Buy Trade Unsuccessful\n" + righttext.text;
                        LogTrade("Failed to Buy "+ tradingpair_left + "_" + tradingpair_right + " for " + value_d.Value[0], false);
                        audiosource.PlayOneShot(errorSFX);
                    }
                }

                //start selling section
                rateSellOrder = "" + totalbuyqty;
                // The sell quantity is only what the buy loop counted as bought, not the planned
                // quantity.
                Debug.Log(" PRE SELLING: " + tradingpair_left + " " + rateSellOrder + " qty X " + rateBuyOrder + " rate = " + (float.Parse(rateSellOrder) * float.Parse(rateBuyOrder)) + " " + base_right);
                if (!cryptoascensionmodeenabled)
                {
                    // The expression equals 0.4 up to float rounding, so outside ladder mode the
                    // sell rate is lowered by 0.4 percent; 0.5 becomes 0.498.
                    float _percenttoadd = profitPerc - (profitPerc - 0.4f);
                    _percenttoadd = _percenttoadd / 100f;
                    rateBuyOrder = (float.Parse(rateBuyOrder) - (float.Parse(rateBuyOrder) * _percenttoadd)).ToString();
                }
                Debug.Log("rounded rate: " + rateBuyOrder);
                if(rateBuyOrder.Contains("E")) {
                    rateBuyOrder = ExpandExponent(rateBuyOrder);
                }
                // Parsing and printing again normalizes the string before the E check.
                rateSellOrder = float.Parse(rateSellOrder).ToString();
                if(rateSellOrder.Contains("E")) {
                    rateSellOrder = ExpandExponent(rateSellOrder);
                }
                Debug.Log("SELLING: " + tradingpair_left + " " + rateSellOrder + " qty X " + rateBuyOrder + " rate = " + (float.Parse(rateSellOrder) * float.Parse(rateBuyOrder)) + " " + base_right);
                righttext.text = "SELLING: " + tradingpair_left + " " + rateSellOrder + " qty X " + rateBuyOrder + " rate = " + (float.Parse(rateSellOrder) * float.Parse(rateBuyOrder)) + " " + base_right + "\n" + righttext.text;

                // waittosell adds a two-second pause before the sell is posted.
                if(waittosell.isOn)
                {
                    yield return new WaitForSeconds(2f);
                }
                //send sell orders to exchange
                string[] __method = new string[] { "method", "pair", "type", "rate", "amount" };

                // A single sell order covers the full bought quantity at the chosen rate on the
                // coin and sell-currency pair.
                string[] __param = new string[] { "Trade", tradingpair_left + "_" + base_right, "sell", rateBuyOrder, rateSellOrder };
                CoroutineWithData getsellresult = new CoroutineWithData(this, APICALL(__method, __param));
                yield return getsellresult.coroutine;

                string _sellresult = getsellresult.result as string;
                _sellresult = _sellresult.Replace("\"", "");
                float profit_transfer_amount = 0f;
                // A failed sell puts the coin into reserves at the top buy rate.
                if (_sellresult.ToLower().Contains("error"))
                {
                    LogTrade("Failed to Sell "+ rateSellOrder + " " + tradingpair_left + "_" + base_right, false);
                    addReserves(tradingpair_left, tradingpair_right, bestrateBuyOrder2);
                    righttext.text = "ERROR:\n" + _sellresult + "\n" + righttext.text;
                    audiosource.PlayOneShot(errorSFX);
                }
                else
                {
                    if (cryptoascensionmodeenabled)
                    {
                        // done marks the ladder pair after any sell whose response has no error.
                        done[cryptoascensionmode] = true;
                    }
                    if (_sellresult.Contains("funds:"))
                    {
                        SortFunds(_sellresult);
                    }

                    string[] _splithitSELL = _sellresult.Split(new[] {"funds:"}, System.StringSplitOptions.None);
                    string[] _splittedsellstring = _sellresult.Split(',');
                    string _sellremains = _splittedsellstring[2];
                    // An empty remains field ends this trade's iteration, which also skips the
                    // full circle transfer.
                    if (_sellremains == "")
                    {
                        continue;
                    }
                    _sellremains = _sellremains.Replace("remains", "");
                    _sellremains = _sellremains.Replace(":", "");
                    Debug.Log(_sellremains);
                    float _amountremainssell = float.Parse(_sellremains);
                    righttext.text = "Remains: " + _amountremainssell + "\n" + righttext.text;

                    // Outside ladder mode, a partly filled sell is waited on through
                    // timerSellReserves; in ladder mode no wait follows.
                    if (_amountremainssell > 0f && !cryptoascensionmodeenabled)
                    {
                        string _sellorderid = _splittedsellstring[3];
                        _sellorderid = _sellorderid.Replace("order_id:", "");
                        CoroutineWithData getsellchecker = new CoroutineWithData(this, timerSellReserves(_sellorderid));
                        yield return getsellchecker.coroutine;
                        // With no result the order's fill is unknown, so all of it goes to reserves.
                        string _soldqty = getsellchecker.result as string ?? "0";
                        righttext.text = "result: " + _soldqty + "\n" + righttext.text;

                        // The unsold quantity is the posted amount minus what the wait reports as
                        // sold.
                        float _unsoldqty = float.Parse(rateSellOrder) - float.Parse(_soldqty);
                        // When the response has no funds part, balances are updated locally: the
                        // sold coin is subtracted and its proceeds added minus 0.2 percent.
                        // Selling 2 at 0.5 adds 1 minus 0.002, so 0.998.
                        if (!_sellresult.Contains("funds:"))
                        {
                            balances[tradingpair_left] -= float.Parse(_soldqty);
                            balances[base_right] = (balances.ContainsKey(base_right) ? balances[base_right] : 0f) + float.Parse(_soldqty) * float.Parse(rateBuyOrder) - float.Parse(_soldqty) * float.Parse(rateBuyOrder) * 0.002f;
                        }
                        if (_unsoldqty > 0f)
                        {
                            righttext.text = "Add To Reserves: " + _unsoldqty + "\n" + righttext.text;
                            addReserves(tradingpair_left, tradingpair_right, bestrateBuyOrder2);
                            if (_soldqty == "0")
                            {
                                audiosource.PlayOneShot(errorSFX);
                            }
                        }
                        // Proceeds from the sold part become the amount the full circle step may
                        // move.
                        if (float.Parse(_soldqty) > 0f)
                        {
                            righttext.text = "Sold: " + _soldqty + "\n" + righttext.text;
                            LogTrade("Sold " + _soldqty + " " + tradingpair_left + "_" + base_right + " for " + rateBuyOrder + " + " + (float.Parse(rateBuyOrder) * float.Parse(_soldqty)) + " " + profitPerc.ToString() + "%", true);
                            audiosource.PlayOneShot(cashregSFX);
                            profit_transfer_amount = float.Parse(rateBuyOrder) * float.Parse(_soldqty);
                        }
                    }
                    else if (!cryptoascensionmodeenabled)
                    {
                        // A fully filled sell counts proceeds for the whole quantity.
                        righttext.text = _splithitSELL[0] + "\n" + righttext.text;
                        LogTrade("Sold " + rateSellOrder + " " + tradingpair_left + "_" + base_right + " for " + rateBuyOrder + " + " + (float.Parse(rateBuyOrder) * float.Parse(rateSellOrder)) + " " + profitPerc.ToString() + "%", true);
                        audiosource.PlayOneShot(cashregSFX);
                        profit_transfer_amount = float.Parse(rateBuyOrder) * float.Parse(rateSellOrder);
                    }
                }

                // With fullcircleTick on, proceeds in the sell currency are passed to Transfer
                // toward the buy currency; ladder mode never does this.
                if(fullcircleTick.isOn && !cryptoascensionmodeenabled && profit_transfer_amount > 0f)
                {
                    Debug.Log("Full Circle Transfer");
                    CoroutineWithData getbalanceEXT3 = new CoroutineWithData(this, Transfer(base_right, tradingpair_right, profit_transfer_amount));
                    yield return getbalanceEXT3.coroutine;
                }

                righttext.text = "End of Loop " + tradependex + " \n" + righttext.text;
            }
        }
        righttext.text = "End of Trade Routine \n" + righttext.text;
        // The last yielded value is a completion string.
        yield return("Trade Routine Complete");
    }
}
