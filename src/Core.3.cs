/*
 * Runs the scanning and maintenance coroutines of the partial Core component. A startup channel
 * checks a remote version number and then loads remote content into u_pair, and CheckPairs probes
 * coins for invalid pairs. FindProfits is a loop: it downloads quotes through Get_CurrencyValues,
 * converts them into h through baseRates, compares one coin's prices across different quote coins,
 * and ranks the candidates for Trade and then sellreserves before it starts itself again. Shared
 * state lives in invalidCoins, storedValues, u_pair, done and autolist.profitCount. Every status
 * line is prepended to its text panel, so the newest line always sits on top.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class Core : MonoBehaviour
{
    /// <summary>
    /// Stays true while CheckPairs runs, and FindProfits polls it once a second before it schedules
    /// its next pass.
    /// </summary>
    private bool checkingPairs = false;
    /// <summary>
    /// Makes GetBalances run once, on the first FindProfits pass whose download succeeds.
    /// </summary>
    private bool get_b = false;
    /// <summary>
    /// Highest profit seen for the current trade-list coin. It is reset to zero for each coin that
    /// has quotes and shown in highestText whenever it is exceeded.
    /// </summary>
    private float baseprofit;
    /// <summary>
    /// Only CheckUpdate sets this, when remote content arrives without a quit signal. It gates the
    /// random u_pair injection in FindProfits.
    /// </summary>
    private bool begintrading = false;

    // The update channel: the version check, then the remote content. Both run on the auto list,
    // so that a restart's StopAllCoroutines cannot stop an out-of-date version from quitting.
    IEnumerator update_channeling(bool fresh)
    {
        yield return autolist.StartCoroutine(CheckVersion());
        yield return autolist.StartCoroutine(CheckUpdate());
    }

    /// <summary>
    /// Builds one query per non-main coin, pairing that coin with each other main coin, and fetches
    /// the queries two seconds apart. A response containing "empty" or "invalid" marks the coin
    /// taken from the query's first entry, and RemoveList runs once at the end if anything was
    /// marked.
    /// </summary>
    IEnumerator CheckPairs(List<string> List)
    {
        checkingPairs = true;
        Debug.Log("CHECKING FOR INVALID PAIRS");
        lefttext.text = "CHECKING FOR INVALID PAIRS\n" + lefttext.text;

        List<string> coins = new List<string>();
        List<List<string>> queries = new List<List<string>>();

        foreach (string pair in List)
        {
            // The coin is the text before the first underscore, so "ABC_XYZ" gives "ABC". Repeats
            // and main coins are skipped, so each coin is probed once.
            string coin = pair.Split('_')[0];
            if (!coins.Contains(coin) && !mainCoins.Contains(coin))
            {
                coins.Add(coin);
            }
        }

        foreach (string coin in coins)
        {
            List<string> query = new List<string>();
            foreach (string c in mainCoins)
            {
                if (c != coin)
                {
                    query.Add(coin + "_" + c);
                }
            }
            queries.Add(query);
        }

        foreach (List<string> query in queries)
        {
            yield return new WaitForSeconds(2f);
            var coroutine = new CoroutineWithData(this, Get_CurrencyValues(query, 67));
            yield return coroutine.coroutine;
            string text = coroutine.result as string;
            Debug.Log(text);
            // A null result from a failed request matches neither word, so that coin is kept.
            if (text != null && (text.ToLower().Contains("empty") || text.ToLower().Contains("invalid")))
            {
                Debug.Log(query);
                string[] parts = query[0].Split('_');
                if (!mainCoins.Contains(parts[0]))
                {
                    invalidCoins.Add(parts[0]);
                    Debug.Log("Will Remove: " + parts[0]);
                    lefttext.text = "Will Remove: " + parts[0] + "\n" + lefttext.text;
                }
            }
        }

        if (invalidCoins.Count >= 1)
        {
            RemoveList();
        }
        lefttext.text = "Trade List Cleaned\n" + lefttext.text;
        checkingPairs = false;
    }

    IEnumerator FindProfits() {
        Debug.Log("begin findprofits");
        baseRates = new Dictionary<string, float>();
        // Each panel is cut to its first 1500 characters, which drops the oldest lines because new
        // ones are prepended. For example, 1800 characters give an overage of 300, and Substring
        // keeps characters 0 to 1499.
        if (righttext.text.Length > 1500)
        {
            int overage = righttext.text.Length - 1500;
            righttext.text = righttext.text.Substring(0, righttext.text.Length - overage);
        }
        if (lefttext.text.Length > 1500) {
            int overage = lefttext.text.Length - 1500;
            lefttext.text = lefttext.text.Substring(0, lefttext.text.Length - overage);
        }
        
        Dictionary<string,float> EnforceTrades = new Dictionary<string, float>();

        List<string> qlist = new List<string>();
        List<string> elist = new List<string>();

        // Every main coin other than h is queried against h, so its rate in h can later be read
        // into baseRates.
        foreach (string u in mainCoins)
        {
            if(u != h)
            {
                qlist.Add(u + "_" + h);
            }
        }
        // Picks a random u_pair key. If that key is not done and its coin is absent from
        // TradeList, the coin replaces TradeList[0] and a forced "key/key" trade is added with the
        // value ascensionCAMultipler*100-100. For example, a multiplier of 1.05 gives 5.
        if(begintrading && saleTimer > 0 && autotradeTick)
        {
            int rand = UnityEngine.Random.Range(0, u_pair.Count);

            cryptoascensionmode = u_pair.ElementAt(rand).Key.ToString();
            if (!done[cryptoascensionmode])
            {
                Debug.Log("U_KEY: " + cryptoascensionmode);
                string U_coin = cryptoascensionmode.Split('_')[0];
                if (!TradeList.Contains(U_coin))
                {
                    // Removing the first entry and appending at the end keeps TradeList the same
                    // length.
                    string lastcoin = TradeList[0];
                    TradeList.Remove(lastcoin);
                    TradeList.Add(U_coin);
                    string traditem = cryptoascensionmode + "/" + cryptoascensionmode;
                    float currency = ascensionCAMultipler * 100f - 100f;
                    EnforceTrades.Add(traditem,currency);

                }
            }

            
        }

        // Pairs each trade-list coin with every main coin except itself, skipping banned, empty
        // and null entries.
        foreach (string srv in TradeList)
        {
            foreach(string c in mainCoins)
            {
                if(!banList.Contains(srv) && srv != "" && srv != null && srv != c)
                {
                    qlist.Add(srv + "_" + c);
                }
            }
        }
        lefttext.text = "downloading values\n" + lefttext.text;
        var coroutine = new CoroutineWithData(this, Get_CurrencyValues(qlist, 67));
        
        yield return coroutine.coroutine;
        
        string text = coroutine.result as string;
        
        // A failed download ends this pass without starting FindProfits again from here.
        if(text == null)
        {
            yield return "";
            yield break;
            
        }
        
        
        // The removal check is tested first. Any other text containing "error" restarts through
        // Start_reset_extorder.
        if (text.ToLower().Contains("pair is off") || text.ToLower().Contains("invalid pair name"))
        {
            RemoveList();
            yield break;
        }
        else if(text.ToLower().Contains("error"))
        {
            StartCoroutine(Start_reset_extorder());//restart
            yield break;
        }


        if (!get_b)
        {
            GetBalances();
            get_b = true;
        }
        // The response is read as ';'-separated records with ','-separated fields: the pair name,
        // then one price, then a second price for trade-list rows. Braces are stripped first.
        if (text.Contains("{"))
        {
            text = text.Replace("{", "");
        }


        // A record whose base coin is a main coin sets baseRates from its second field. For
        // example, base coin XYZ with a second field of 2.5 sets baseRates["XYZ"] to 2.5, and
        // float.Parse throws on text that is not a number.
        foreach (string p in text.Split(';'))
        {
            string[] items = p.Split(',');
            string item = items[0].Split('_')[0];

            bool _ = false;
            foreach (string cx in mainCoins)
            {
                if (item == cx)
                {
                    _ = true;
                }
            }
            if (_)
            {
                // float.Parse follows the current culture, set to the invariant one at start, and
                // it throws on text that is not numeric.
                float currency = float.Parse(items[1]);
                if (baseRates.ContainsKey(item))
                {
                    baseRates[item] = currency;
                }
                else
                {
                    baseRates.Add(item, currency);
                }
                lefttext.text = item + " = " + currency + " " + h + "\n" + lefttext.text;
            }

            



        }
        string[] pairs = text.Split(';');

        // For each trade-list coin, collects the records whose base is not a main coin and
        // contains that coin name. Contains is a substring test, so "AB" also collects "ABC"
        // records.
        foreach (string cs in TradeList)
        {
            string text2 = "";
            foreach (string c in pairs)
            {
                string[] temp = c.Split(',')[0].Split('_');

                bool _ = false;
                foreach (string cx in mainCoins)
                {
                    if (temp[0] == cx)
                    {
                        _ = true;
                    }
                }
                if(!_ && temp[0].Contains(cs))
                {

                    text2 = text2 + c + ";";
                }
            }
            if (text2.Length > 0)
            {

                text2 = text2.Substring(0, text2.Length - 1);

                var split = new Dictionary<string, float>();
                var base_split = new Dictionary<string, float>();
                // split takes each record's second field and base_split its third. Add throws on a
                // repeated pair name.
                foreach (string c in text2.Split(';'))
                {
                    string[] products = c.Split(',');
                    split.Add(products[0], float.Parse(products[1]));
                    base_split.Add(products[0], float.Parse(products[2]));
                }
                baseprofit = 0f;


                //FIND POTENTIAL PROFITS
                foreach (KeyValuePair<string, float> kvp in base_split)
                {
                    foreach (KeyValuePair<string, float> pair in split)
                    {
                        
                        string[] parsed1 = kvp.Key.Split('_');
                        float value1 = 0;

                        string[] parsed2 = pair.Key.Split('_');
                        float value2 = 0;

                        if (parsed1[1] != parsed2[1] && parsed1[0] == parsed2[0])
                        {

                            string s1 = parsed1[1];
                            string s2 = parsed2[1];
                            if (parsed1[1] != h)
                            {
                                value1 = kvp.Value * baseRates[s1];
                            }
                            else
                            {
                                value1 = kvp.Value;
                            }

                            if (parsed2[1] != h)
                            {
                                value2 = pair.Value * baseRates[s2];
                            }
                            else
                            {
                                value2 = pair.Value;
                            }
                            // storedValues keeps the converted sell value and u_pair_pure the raw
                            // one, both keyed by the sell-side pair.
                            if(storedValues.ContainsKey(pair.Key))
                            {
                                storedValues[pair.Key] = value2;
                            }
                            else
                            {
                                storedValues.Add(pair.Key, value2);
                            }
                            if(u_pair_pure.ContainsKey(pair.Key)) {
                                u_pair_pure[pair.Key] = pair.Value;
                            }
                            else
                            {
                                u_pair_pure.Add(pair.Key, pair.Value);
                            }
                            

                            // Profit is a percentage of the sell value, so value1 4 and value2 5
                            // give 20. It equals exactly 100 only when value1 is 0, which is
                            // treated as an empty quote, and the coin is queued for removal.
                            float profit = (value2 - value1) / value2 * 100;
                            if (profit == 100)
                            {
                                //Empty values
                                parsed1[0] = parsed1[0].Trim();
                                if (!invalidCoins.Contains(parsed1[0]))
                                {
                                    invalidCoins.Add(parsed1[0]);
                                    
                                }
                            }
                            else
                            {
                                if (profit > baseprofit)
                                {
                                    baseprofit = profit;
                                    highestText.text = baseprofit.ToString()+"%";
                                }

                                // Changes profitCount only for coins already in it. A positive
                                // profit adds 6 at or above f/1.425 and 2 below it, a zero or
                                // negative profit subtracts 1, and reaching f adds another 6. With
                                // f at 2.85 the first threshold is 2, so a profit of 3 adds 12.
                                if (profit > 0)
                                {
                                    righttext.text = "BUY " + kvp.Key + " > SELL " + pair.Key + " " + profit + "%\n" + righttext.text;
                                    if(autolist.profitCount.ContainsKey(cs))
                                    {
                                        int old = autolist.profitCount[cs];
                                        if (profit >= (f / 1.425f))
                                        {
                                            old += 6;
                                        }
                                        else {
                                            old += 2;
                                        }
                                        autolist.profitCount[cs] = old;

                                    }
                                }
                                else
                                {
                                    if (autolist.profitCount.ContainsKey(cs))
                                    {
                                        int old = autolist.profitCount[cs];
                                            old = old - 1;

                                        autolist.profitCount[cs] = old;

                                    }
                                }

                                if (profit >= f)
                                {
                                    if (autolist.profitCount.ContainsKey(cs))
                                    {
                                        int old = autolist.profitCount[cs];
                                            old = old + 6;
 
                                        autolist.profitCount[cs] = old;

                                    }
                                    Debug.Log("Possilbe Trade: " + kvp.Key + " > " + pair.Key + " " + profit + "%");
                                    righttext.text = "Possilbe Trade: " + kvp.Key + " > " + pair.Key + " " + profit + "%\n" + righttext.text;
                                    // Candidates are keyed "buy/sell" and keep the highest profit
                                    // per key. The forced u_pair trade shares this dictionary.
                                    string results = kvp.Key + "/" + pair.Key;
                                    if(EnforceTrades.ContainsKey(results)) {
                                        if(profit > EnforceTrades[results]) {
                                            EnforceTrades[results] = profit;
                                        }
                                        
                                    }
                                    else
                                    {
                                        EnforceTrades.Add(results, profit);
                                    }
                                    

                                }

                            }

                            
                        }
                    }
                }
            }
        }

        List<string> tradelist = new List<string>();
        // Negating the value orders the candidates by profit, highest first.
        foreach(KeyValuePair<string,float> kvp in EnforceTrades.OrderBy(a => -a.Value)) {
            tradelist.Add(kvp.Key);
        }
        if (invalidCoins.Count >= 1)
        {
            RemoveList();
        }
        // Trade runs only when there are candidates, while sellreserves runs on every pass that
        // gets this far.
        if (tradelist.Count > 0)
        {
            righttext.text = "Pre Trades\n" + righttext.text;
            var coroutine2 = new CoroutineWithData(this, Trade(tradelist));
            yield return coroutine2.coroutine;
            string text3 = coroutine2.result as string;
            Debug.Log("Trades returned: " + text3);
            righttext.text = "End Trades\n" + righttext.text;
        }
        
        righttext.text = "Start Reserves\n" + righttext.text;
        Debug.Log("Start Reserves");
        var coroutine3 = new CoroutineWithData(this, sellreserves());
        yield return coroutine3.coroutine;

        righttext.text = "End Reserves\n" + righttext.text;
        Debug.Log("End Reserves");
        
        // Once saleTimer exceeds e, the pass hands over to Start_reset_extorder instead of
        // looping.
        if(saleTimer > e) {
            Debug.Log("saletimer Restart");
            StartCoroutine(Start_reset_extorder());
            yield break;
        }

        if(_drawcount >= countLimit) {
            switch_exchangeURI();
        }



        // Waits for any running CheckPairs and then 2 more seconds before a new list and a new
        // pass start. This coroutine ends afterwards, so each pass chains into the next one.
        while (checkingPairs)
        {
            yield return new WaitForSeconds(1.0f);
        }

        yield return new WaitForSeconds(2.0f);
        autolist.NewList();
        StartCoroutine(FindProfits());

        


    }
    /// <summary>
    /// Remote content containing "quit" anywhere quits the application. Otherwise the content is
    /// split on commas into "pair;price" entries, and each price is appended to that pair's u_pair
    /// array, so "A_B;1.5,A_B;1.2" ends as [1.2, 1.5] after sorting. Empty or null content leaves
    /// begintrading false.
    /// </summary>
    IEnumerator CheckUpdate()
    {
        Debug.Log("Checking for Updates");
        var coroutine = new CoroutineWithData(this, HTTP_request("https://updates.example/updater/currex/readcontent.php"));
        yield return coroutine.coroutine;

        string text = coroutine.result as string;

        Debug.Log("updates: " + text);
        if (text != null && text != "")
        {
            if (text.ToLower().Contains("quit"))
            {
                Debug.Log("Quitting");
                Application.Quit();
            }
            else
            {
                begintrading = true;

                string[] parsedcontent;

                if (text.Contains(","))
                {
                    parsedcontent = text.Split(',');
                }
                else
                {
                    parsedcontent = new string[] { text };
                }


                foreach (string s in parsedcontent)
                {
                    string[] pairs = s.Split(';');

                    string cp = pairs[0];

                    if (u_pair.ContainsKey(cp))
                    {
                        float[] current = u_pair[cp];
                        // Arrays have a fixed size, so the values are copied into an array one
                        // element larger.
                        float[] toadd = new float[current.Length + 1];
                        for (int i = 0; i < current.Length; i++)
                        {
                            toadd[i] = current[i];
                        }
                        toadd[toadd.Length - 1] = float.Parse(pairs[1]);

                        u_pair[pairs[0]] = toadd;

                        Debug.Log("Updated Existing U_pair: " + cp + " + " + u_pair[cp][u_pair[cp].Length - 1]);
                    }
                    else
                    {
                        float oprice = float.Parse(pairs[1]);
                        float[] c = { oprice };
                        u_pair.Add(cp,c);
                        // A new pair also starts as not done, which the random pick in FindProfits
                        // checks.
                        done.Add(cp, false);
                        Debug.Log("Added New U_pair: " + cp + " , " + u_pair[cp][u_pair[cp].Length - 1]);
                    }

                }

                // Array.Sort sorts each value array in place in ascending order. The dictionary
                // itself is unchanged, so enumerating it is allowed.
                foreach(KeyValuePair<string, float[]> kvp in u_pair) {//sort list
                    Array.Sort(kvp.Value);
                }

                foreach (KeyValuePair<string,float[]> kvp in u_pair) {
                    string temp = kvp.Key;
                    foreach(float f in kvp.Value) {
                        temp = temp + "," + f;
                    }
                    Debug.Log(temp);
                }
            }
        }



    }
    /// <summary>
    /// A null or empty version shows a popup without its close button and quits after 10 seconds.
    /// </summary>
    IEnumerator CheckVersion()
    {

        var coroutine = new CoroutineWithData(this, HTTP_request("https://updates.example/updater/currex/syncversion.php"));
        yield return coroutine.coroutine;
        string version = coroutine.result as string;
        Debug.Log("Sync Version: " + version);

        if (version == null || version == "")
        {
            openPopUp("NO INTERNET DETECTED");
            popup.transform.Find("Button_Close").gameObject.SetActive(false);
            yield return new WaitForSeconds(10.0f);
            Application.Quit();
        }
        // Versions are compared as floats, so a remote "1.10" parses as 1.1 and counts as older
        // than a local 1.2. An older local version shows update_PC and quits after 60 seconds.
        if (Version < float.Parse(version))
        {
            Debug.Log("out of date");
            lefttext.text = "THIS VERSION IS OUT OF DATE. PLEASE DOWNLOAD NEW VERSION";
            openPopUp("THIS VERSION IS OUT OF DATE. PLEASE DOWNLOAD NEW VERSION");
            popup.transform.Find("Button_Close").gameObject.SetActive(false);
            update_PC.SetActive(true);
            yield return new WaitForSeconds(60*1.0f);

            Application.Quit();
        }
        // A remote version at or below Version only logs a status line.
        if (float.Parse(version) <= Version)
        {
            lefttext.text = "Version Up to Date" + "\n" + lefttext.text;
        }

        yield return null;

    }
}
