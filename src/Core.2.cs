/*
 * Holds the state of a currency-trading bot: the exchange base addresses, balances, reserves,
 * trade lists, a ban list and per-pair minimum order limits. Start looks up the UI objects by name
 * and then runs a chain of coroutines that loads the minimum limits, bans the main coins, queries
 * open orders, reloads saved reserves, fetches balances and auto-trade lists, and finally restarts
 * the bot's loop. Reserves live in the Reserves dictionary and are also saved to PlayerPrefs under
 * "reservesList" as "currency,value;" entries. Values are compared in the currency held by h,
 * using baseRates to convert other currencies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public partial class Core : MonoBehaviour
{
    /// <summary>
    /// downloadMinInfo indexes this array with excNUM, so the starting value of -1 is not usable as
    /// an index; Start calls switch_exchangeURI before any request is made.
    /// </summary>
    public string[] exchangeURIs = new string[] { "https://www.yobit.net", "https://www.yobit.io", "https://www.yobitex.net" };
    public int excNUM = -1;
    public string referral = "/?bonus=REFERRAL_CODE";
    private int countLimit = 20;
    private float e = 900f;
    
    private float f = 0.5f;
    /// <summary>
    /// calcProfit and addReserves use a currency equal to this value as it is, and multiply any
    /// other currency by its baseRates entry.
    /// </summary>
    private string h = "usd";
    private float maxBuyAmount = 10f;
    private string[] mainCoins = new string[] { "btc", "eth", "doge","waves"};
    private Dictionary<string, int> STARTED_COUNT = new Dictionary<string, int>();
    public Dictionary<string, float> balances = new Dictionary<string, float>();
    /// <summary>
    /// Maps a currency to a value in the h currency, either converted from a rate or forced to a
    /// minimum by addReserves; reservesList mirrors it for PlayerPrefs.
    /// </summary>
    public Dictionary<string, float> Reserves = new Dictionary<string, float>();
    public List<string> User_TradeList = new List<string>();
    public List<string> TradeList = new List<string>();
    private Dictionary<string, float> baseRates = new Dictionary<string, float>();
    private Dictionary<string, float> storedValues = new Dictionary<string, float>();
    private Dictionary<string, float> u_pair_pure = new Dictionary<string, float>();
    /// <summary>
    /// Per-pair limits in the fixed order min_price, max_price, min_amount, min_total, filled by
    /// get_minInfo.
    /// </summary>
    private Dictionary<string, float[]> minimumOrder = new Dictionary<string, float[]>();
    /// <summary>
    /// Queue of coin names that RemoveList drains; entries may still carry quotes, braces or
    /// spaces.
    /// </summary>
    private List<string> invalidCoins = new List<string>();
    public List<string> banList = new List<string>();
    private string reservesList = "";
    private List<string> Log = new List<string>();
    private float Version=1.9f;
    private bool go = true;

    private Dictionary<string, bool> done = new Dictionary<string, bool>();
    private Dictionary<string, float[]> MIN_MODIFIERS = new Dictionary<string, float[]>();
    private float ascensionCAMultipler = 1.125f;
    private Text versiontext;
    public Toggle import_trades;
    private bool downloaded_fresh = false;

    /// <summary>
    /// Copies the queue first because each pass removes the entry from invalidCoins, and changing a
    /// list while a foreach walks it throws.
    /// </summary>
    private void RemoveList()
    {
        Debug.Log("removing currency...");
        List<string> tmp = new List<string>();
        foreach(string s in invalidCoins)
        {
            tmp.Add(s);
        }
        foreach (string s in tmp) {
            // Cleans the raw name, so ` "abc"}` becomes abc before it is matched against the
            // collections; the raw string is still what gets removed from invalidCoins at the end.
            string tmp2 = s;
            tmp2 = tmp2.Trim();
            if (tmp2.Contains("}"))
            {
                tmp2 = tmp2.Replace("}", "");
            }
            if (tmp2.Contains("\""))
            {
                tmp2 = tmp2.Replace("\"", "");
            }
            Debug.Log("removing: " + tmp2 + " ");

            if (balances.ContainsKey(tmp2))
            {
                balances.Remove(tmp2);
                Debug.Log("balances removed " + tmp2);
            }
            if (autolist.profitCount.ContainsKey(tmp2))
            {
                autolist.profitCount.Remove(tmp2);
                Debug.Log("profCount removed " + tmp2);
            }
            if (Reserves.ContainsKey(tmp2))
            {
                // Goes through removeReserves so that the saved reserves string is rebuilt and
                // stored as well.
                removeReserves(tmp2,"Remove Key");
            }
            if (TradeList.Contains(tmp2))
            {
                TradeList.Remove(tmp2);
                Debug.Log("TradeList removed " + tmp2);
            }
            if(User_TradeList.Contains(tmp2))
            {
                // UI_del_curr takes the currency from the input field, so the name is written
                // there first.
                currnameinput.GetComponent<InputField>().text = tmp2;
                UI_del_curr();
            }
            banList.Add(tmp2);
            Debug.Log(" banList add " + tmp2);
            lefttext.text = "Removed Currency:" + tmp2 + "\n" + lefttext.text;

            invalidCoins.Remove(s);
            Debug.Log("removed:" + tmp2 + " currency key");
        }
    }

    /// <summary>
    /// b only names the caller in the debug log. A null or empty name returns silently. On removal,
    /// the saved string is rebuilt from the whole dictionary rather than edited.
    /// </summary>
    private void removeReserves(string a, string b)
    {
        if (a == null || a == "") {
            return;
        }
        if (Reserves.ContainsKey(a))
        {
            Reserves.Remove(a);
            reservesList = "";
            foreach (KeyValuePair<string, float> attr in Reserves)
            {
                reservesList += attr.Key + "," + attr.Value + ";";
            }
            PlayerPrefs.SetString("reservesList", reservesList);
            Debug.Log("Reserves removed "+a+" from:"+b);
            LogTrade("Reserves Removed "+a, false);
            lefttext.text = "Reserves removed "+a+"\n" + lefttext.text;
        } else
        {
            lefttext.text = "reserves does not contain "+a+"\n"+lefttext.text;
        }
    }

    public void do_download()
    {
        Application.OpenURL("http://www.studio.example/Apps/MarginBot/");
    }

    public void googleplaypage()
    {
        Application.OpenURL("https://play.google.com/store/apps/details?id=com.example.SwapBot");
    }

    public void windowsstorepage()
    {
        Application.OpenURL("http://www.");
    }

    /// <summary>
    /// Runs as a coroutine. GameObject.Find only finds active objects with these exact names, so
    /// renaming or disabling one in the scene breaks startup.
    /// </summary>
    private IEnumerator Start()
    {
        switch_exchangeURI();
        maxTimer = GameObject.Find("InputField_MAXTIMER");
        autolist = GameObject.Find("AutoList").GetComponent<AutoList>();
        righttext = GameObject.Find("RightTextBox").GetComponent<Text>();
        lefttext = GameObject.Find("LeftTextBox").GetComponent<Text>();
        timertext = GameObject.Find("timertext").GetComponent<Text>();
        totalText = GameObject.Find("TOTALText").GetComponent<Text>();
        highestText = GameObject.Find("highesttext").GetComponent<Text>();
        versiontext = GameObject.Find("codeversion").GetComponent<Text>();
        versiontext.text = "V"+Version.ToString();
        currnameinput = GameObject.Find("InputField_CurrencyName");
        profitinput = GameObject.Find("InputField_ProfitMargin");
        reservesCurrencyField = GameObject.Find("InputField_ReservesCUR_Force");
        reservesBaseField = GameObject.Find("InputField_ReservesBASE_Force (1)");
        reservesRateField = GameObject.Find("InputField_ReservesVALUE_Force (2)");
        nonceField = GameObject.Find("InputField_Nonce");
        apikey = GameObject.Find("InputField_APIKEY");
        apisecret = GameObject.Find("InputField_APISECRET");
        maxBuyAmountField = GameObject.Find("InputField_maxAmount");
        autotradeTick = GameObject.Find("Toggle_AutoList").GetComponent<Toggle>();
        fullcircleTick = GameObject.Find("Toggle_FullCircle").GetComponent<Toggle>();
        addReservesTick = GameObject.Find("Toggle_AddReserves").GetComponent<Toggle>();
        removeReservesTick = GameObject.Find("Toggle_RemoveReserves").GetComponent<Toggle>();
        doublesTick = GameObject.Find("Toggle_Double").GetComponent<Toggle>();
        waittosell = GameObject.Find("Toggle_Wait2").GetComponent<Toggle>();
        transfersTick = GameObject.Find("Toggle_AllowTransfers").GetComponent<Toggle>();
        BlockAllTrades = GameObject.Find("Toggle_BlockAllTrades").GetComponent<Toggle>();
        BlockROM = GameObject.Find("Toggle_BlockROM").GetComponent<Toggle>();
        download_PC.SetActive(false);
        // Both blocking toggles are switched off and hidden on every launch, whatever state they
        // were saved in.
        BlockAllTrades.isOn = false;
        BlockROM.isOn = false;
        BlockAllTrades.gameObject.SetActive(false);
        BlockROM.gameObject.SetActive(false);
        comp_drop = GameObject.Find("Dropdown_CompCurrency").GetComponent<Dropdown>();
        // Order matters: the minimum limits, then the ban list restrictions, then the order check,
        // and the wallets and restart chain last, since the restart's StopAllCoroutines ends this
        // coroutine too. The first step waits one frame, for initializeVariables to load the
        // saved API key and secret.
        yield return null;
        yield return StartCoroutine(get_minInfo(downloaded_fresh));
        yield return StartCoroutine(ApplyRestrictionsToBanList());
        yield return StartCoroutine(ActiveOrders());
        yield return StartCoroutine(Get_PrimaryWallets());
    }

    // Main coins are quote currencies only, so they are never traded as coins themselves.
    private IEnumerator ApplyRestrictionsToBanList()
    {
        foreach (string coin in mainCoins)
        {
            if (!banList.Contains(coin))
            {
                banList.Add(coin);
            }
        }
        yield break;
    }

    private IEnumerator HidePopup(float t)
    {
        yield return new WaitForSeconds(t);
        popup.SetActive(false);
    }

    // set up wallets and profit control and reserves
    private IEnumerator Get_PrimaryWallets()
    {
        // Parses the saved "cur,value;" form, for example "abc,0.5;xyz,2;" gives abc 0.5 and xyz
        // 2. The empty piece after the last semicolon has no comma and is skipped. When a currency
        // appears more than once, only its first entry is kept.
        reservesList = PlayerPrefs.GetString("reservesList");
        string[] rslist = reservesList.Split(';');
        foreach(string r in rslist)
        { 
            if (r.Contains(","))
            {
                string[] curr = r.Split(',');
                if (!Reserves.ContainsKey(curr[0]))
                {
                    Reserves.Add(curr[0], float.Parse(curr[1]));
                }
            }
        }

        saleTimer = 0f;
        lefttext.text = "Retrieving Wallets...\n" + lefttext.text;
        yield return StartCoroutine(retrieveBalances());
        yield return new WaitForSeconds(2f);
        lefttext.text = "Retrieving Auto Trade Lists...\n" + lefttext.text;
        yield return StartCoroutine(autolist.GetHTML());
        yield return new WaitForSeconds(2f);
        lefttext.text = "Start...\n" + lefttext.text;
        // Last step, because Start_reset_extorder stops every coroutine on this object, this one
        // included.
        yield return StartCoroutine(Start_reset_extorder());
    }

    // get currency minimum values
    private IEnumerator get_minInfo(bool download)
    {
        string web = null;
        if (download)
        { 
            lefttext.text = "Downloading Minimum Purchase Total List\n" + lefttext.text;
            // CoroutineWithData yields the download's result; anything that is not a string is
            // treated as no download and leads to the fallback below.
            var fresh = new CoroutineWithData(this, downloadMinInfo());
            yield return fresh.coroutine;
            web = fresh.result as string;
        }
        lefttext.text = "Creating Minimum Purchase Total List\n" + lefttext.text;
        // Parses the freshly downloaded list. Without one, or when the download failed, it parses
        // the bundled Resources asset, which at runtime only changes if it is reimported.
        if (web == null)
        {
            web = ((TextAsset)Resources.Load("minInfo", typeof(TextAsset))).text;
        }
        web = web.Replace("\"", "");
        web = web.Replace("{","");
       
        // Everything before "pairs:" is dropped; without that marker the whole text is parsed.
        if(web.Contains("pairs:"))
        {
            string[] cut = new string[] { "pairs:" };
            web = web.Split(cut, StringSplitOptions.None)[1];
        }
        string[] separators = new string[] { "}," };
        string[] divided = web.Split(separators, StringSplitOptions.None);
        
        foreach (string s in divided)
        {
            // Fields are read by position, not by name. For example, the chunk
            // "x_y:a:8,b:0.1,c:100,d:0.01,e:0.0001" gives key x_y with limits 0.1, 100, 0.01 and
            // 0.0001. A chunk with fewer than five comma-separated fields throws here.
            string[] tmp = s.Split(',');
            string Currency = tmp[0].Split(':')[0];
            float min_price = float.Parse(tmp[1].Split(':')[1]);
            float max_price = float.Parse(tmp[2].Split(':')[1]);
            float min_amount = float.Parse(tmp[3].Split(':')[1]);
            float min_total = float.Parse(tmp[4].Split(':')[1]);
            float[] modifier = new float[] { min_price, max_price, min_amount, min_total };
            // A pair's limits are replaced by the ones just parsed, including a placeholder.
            minimumOrder[Currency] = modifier;

        }
        lefttext.text = "Minimum Purchase List Loaded\n" + lefttext.text;
    }

    // download the minimum values
    private IEnumerator downloadMinInfo()
    {
        // The path is relative to the working directory, so it points at the project folder only
        // when run from there.
        string path = "Assets/Resources/minInfo.txt";
        string uri = exchangeURIs[excNUM] + "/api/3/info";
        string mintotal = "";
        using (UnityWebRequest min = UnityWebRequest.Get(uri))
        {
            yield return min.SendWebRequest();

            // The body is read and logged before the error check, so a failed request's text is
            // still shown in the log.
            Debug.Log(min.downloadHandler.text);
            mintotal = min.downloadHandler.text;
            // A failed request yields no list, so the caller keeps to the bundled one.
            if (min.isNetworkError || min.isHttpError)
            {
                lefttext.text = min.error + "\n" + lefttext.text;
                yield break;
            }
        }
        lefttext.text = mintotal + "\n" + lefttext.text;
        // Replaces the file with the latest response.
        StreamWriter writer = new StreamWriter(path, false);
        writer.WriteLine(mintotal);
        writer.Close();
        // Yielded last so that the wrapping CoroutineWithData can pass it to get_minInfo as the
        // result.
        yield return mintotal;
    }

    // test file output
    private IEnumerator TestFileOutput(string path)
    {
        // Reads the whole file and yields its text as the coroutine's last value.
        StreamReader reader = new StreamReader(path);
        string web = reader.ReadToEnd();
        Debug.Log(web);
        reader.Close();
        yield return web;
    }

    // start order check
    private IEnumerator Start_reset_extorder()
    {
        // Refreshes open orders before restarting. StopAllCoroutines also ends any request still
        // running on this object, including this coroutine; the lines after it still run because
        // no further yield follows.
        yield return StartCoroutine(ActiveOrders());

        go = true;
        Debug.Log("RESTARTING");
        lefttext.text = "RESTARTING"+ lefttext.text;
        yield return new WaitForSeconds(1);
        StopAllCoroutines();
        StartCoroutine(Check_for_Finished_Orders());
        saleTimer = 0f;
        StartProgram();
    }

    /// <summary>
    /// Fires the cancel request without waiting for it, so the message is printed whatever the
    /// exchange replies.
    /// </summary>
    private void cancel_order(string t)
    {
        string[] param = new string[] { "method", "order_id" };
        string[] val = new string[] { "CancelOrder", t };

        StartCoroutine(APICALL(param, val));
        righttext.text = "Order " + t + "canceled \n" + righttext.text;
    }

    public void SortFunds(string returned)
    {
        // Hands the raw reply text to the set_wids coroutine unchanged.
        StartCoroutine(set_wids(returned));
    }

    /// <summary>
    /// Removes every occurrence of each token in order, so StripAll("\"a\"}", {"\"", "}"}) returns
    /// a.
    /// </summary>
    string StripAll(string a, string[] b)
    {
        foreach (string i in b)
        {
            if (a.Contains(i))
                a = a.Replace(i, "");
        }
        return a;
    }

    /// <summary>
    /// Converts both totals into h, adds 0.2% to the buy and takes 0.2% off the sell, then gives
    /// the gain as a percentage of the sell. Example: c equals h, rate of b is 2, buy 100, sell 51
    /// gives 100.2 and 101.796, about 1.57%. A currency missing from baseRates throws
    /// KeyNotFoundException, and a zero sell gives an infinite or NaN result.
    /// </summary>
    private float calcProfit(string c, string b, float totalBuy, float totalSell)
    {
        Debug.Log("calcProfit: "+c+","+b+ "," + totalBuy + "," + totalSell);
        float convbuy = 0;
        float convsell = 0;
        if (c != h)
        {
            convbuy = totalBuy * baseRates[c];
        }
        else
        {
            convbuy = totalBuy;
        }
        convbuy += convbuy * 0.002f;

        if (b != h)
        {
            convsell = totalSell * baseRates[b];
        }
        else
        {
            convsell = totalSell;
        }
        convsell -= convsell * 0.002f;
        float tot = ((convsell - convbuy)/convsell)*100;

        righttext.text = "Recalculated profit: "+tot+"%\n" + righttext.text;
        Debug.Log("totalBuy "+ totalBuy + " totalSell "+ totalSell);
        UnityEngine.Debug.Log("Recalculated profit: " + tot+"%");

        return tot;
    }

    /// <summary>
    /// Passing true also resets saleTimer; every entry gets the local time appended.
    /// </summary>
    private void LogTrade(string s, bool b)
    {
        if (b)
            saleTimer = 0f;
        Log.Add(s + " " + DateTime.Now);
    }

    /// <summary>
    /// Skipped while import_trades is on. Otherwise it asks for up to 1000 orders across all pairs
    /// and types, and APICALL handles the reply.
    /// </summary>
    private IEnumerator ActiveOrders()
    {
        if (import_trades.isOn == false)
        {
            string[] param = new string[] { "method", "count", "pair", "type"};
            string[] val = new string[] { "OrderList", "1000", "all", "all" };
            yield return StartCoroutine(APICALL(param, val));
        }
    }

    /// <summary>
    /// Rewrites scientific notation as a plain decimal rounded to eight places with no leading
    /// zero: "1E-05" gives ".00001", and zero or anything below 0.000000005 gives an empty string.
    /// </summary>
    private string ExpandExponent(string a)
    {
        float value = float.Parse(a);
        a = string.Format("{0:#.########}", value);
        return a;
    }

    /// <summary>
    /// Does nothing unless both the currency and base fields are filled. An empty amount is sent as
    /// "0", which addReserves raises to 0.00000001.
    /// </summary>
    public void ForceAddReserves()
    {
        string newCurrency = reservesCurrencyField.GetComponent<InputField>().text;
        if (newCurrency != null && newCurrency != "")
        {
            string valueCurr = reservesBaseField.GetComponent<InputField>().text;
            if (valueCurr != null && valueCurr != "")
            {
                string valueAmount = reservesRateField.GetComponent<InputField>().text;
                if (valueAmount == null || valueAmount == "")
                {
                    valueAmount = "0";
                }
                addReserves(newCurrency, valueCurr, valueAmount);
                return;
            }
        }
    }

    public void Force_remove_Res()
    {
        // The name is trimmed before lookup. The log entry is written whether or not the currency
        // was in reserves.
        string newCurrency = reservesCurrencyField.GetComponent<InputField>().text;
        newCurrency = newCurrency.Trim();
        removeReserves(newCurrency, "Force_remove_Res");
        LogTrade("Force Removed " + newCurrency + " from Reserves", false);
    }

    /// <summary>
    /// Sets the value in h: the amount is used as it is when the base currency is h, and multiplied
    /// by its rate otherwise. For example, base x with rate 2 and amount "3" gives 6. An unknown
    /// base aborts with an error sound. When the base is "new", the value stays 0.
    /// </summary>
    private void addReserves(string newCurrency, string valueCurr, string valueAmount)
    {
        if (float.Parse(valueAmount) <= 0)
        {
            valueAmount = "0.00000001";
        }
        float placeholder = 0;
        if (valueCurr != "new" && valueAmount != "new")
        {
            if (valueCurr == h)
            {
                placeholder = float.Parse(valueAmount);
            }
            else
            {
                if (baseRates.ContainsKey(valueCurr))
                {
                    placeholder = float.Parse(valueAmount) * baseRates[valueCurr];
                } else
                {
                    lefttext.text = valueCurr + " does not have a value, try again\n" + lefttext.text;
                    audiosource.PlayOneShot(errorSFX);
                    LogTrade(valueCurr + " does not have a value, Add To Reserves Failed", false);
                    return;
                }
            }
        }

        // An existing reserve is only raised, never lowered: a stored 6 stays when the new value
        // is 4.
        if (Reserves.ContainsKey(newCurrency))
        {
            if (Reserves[newCurrency] <= placeholder)
            {
                lefttext.text = newCurrency + " Updated to reserves\n" + lefttext.text;
                Reserves[newCurrency] = placeholder;
                LogTrade("Updated " + newCurrency + " to reserves", false);
            }
        }
        else
        {
            lefttext.text = newCurrency + " Added to reserves\n" + lefttext.text;
            Reserves.Add(newCurrency, placeholder);
            LogTrade("Added " + newCurrency + " to reserves", false);
        }
        // The saved string is appended on every call, even when the dictionary did not change.
        // Reloading keeps the first entry per currency, and removeReserves rebuilds the string
        // from the dictionary.
        reservesList +=  newCurrency + "," + placeholder + ";";
        PlayerPrefs.SetString("reservesList", reservesList);
    }
}
