/*
 * Builds the trade list that core uses from user coins, reserve coins and, when auto-trade is
 * ticked, coins scraped from the exchange's market page. The two limits, curramount and currcount,
 * are kept in PlayerPrefs and two input fields: Start loads them, and changelists writes them
 * back. GetHTML is a coroutine that reads those limits, rebuilds profitCount with every value at
 * zero, and downloads and parses the market HTML when auto-trade is on. It then calls NewList,
 * which copies the first entries of profitCount into core.TradeList. ShowPL and ShowUserList only
 * prepend text to core.lefttext.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Linq;

public class AutoList : MonoBehaviour
{

    public Core core;
    /// <summary>
    /// curramount limits how many entries NewList takes, and changelists clamps it to at most 11;
    /// currcount limits the combined number of user, reserve and market coins in GetHTML.
    /// </summary>
    int curramount = 11;
    int currcount = 50;

    public InputField listField;
    public InputField maxlistField;

    /// <summary>
    /// Maps coin ticker to a count; GetHTML sets every value to zero, so ordering by value leaves
    /// all entries tied.
    /// </summary>
    public Dictionary<string, int> profitCount = new Dictionary<string, int>();
    void Start()
    {
        // GameObject.Find returns null when no object has that name, so both named fields must
        // exist in the scene or GetComponent throws here.
        listField = GameObject.Find("InputField_TradeLength").GetComponent<InputField>();
        maxlistField = GameObject.Find("InputField_TradeLengthMax").GetComponent<InputField>();
        // Each saved value is read on its own, since changelists saves one without the other when
        // a field is empty.
        if (PlayerPrefs.HasKey("curramount"))
        {
            curramount = PlayerPrefs.GetInt("curramount");
        }
        // Falls back to the field's current value of 50 when nothing was saved.
        currcount = PlayerPrefs.GetInt("currcount", currcount);
        maxlistField.text = currcount.ToString();
        listField.text = curramount.ToString();
        
    }
    public void checkamounts()
    {
        changelists();
    }


    /// <summary>
    /// An empty field leaves the previous value untouched; int.Parse throws on text that is not a
    /// whole number, and unlike curramount, currcount has no upper bound.
    /// </summary>
    public void changelists()
    {
        
        if (listField.text != "")
        {
            curramount = int.Parse(listField.text);
            if (curramount > 11)
            {
                curramount = 11;
            }
            listField.text = curramount.ToString();
            PlayerPrefs.SetInt("curramount", curramount);
        }
        if (maxlistField.text != "")
        {
            
            currcount = int.Parse(maxlistField.text);
            maxlistField.text = currcount.ToString();
            PlayerPrefs.SetInt("currcount", currcount);
        }
    }

    /// <summary>
    /// Because i starts at 0 and the test is i &lt;= curramount, up to curramount + 1 coins are
    /// taken: with curramount 11, twelve coins.
    /// </summary>
    public void NewList()
    {
        // A null profitCount is rebuilt by GetHTML, which itself ends by calling NewList.
        if (profitCount == null)
        {
            StartCoroutine(GetHTML());
        }
        else
        {
            checkamounts();
            core.TradeList = new List<string>();
            int i = 0;
            // OrderBy is stable, so with every value at zero the coins come out in the
            // dictionary's enumeration order.
            foreach (KeyValuePair<string, int> kvp in profitCount.OrderBy(a => -a.Value))
            {

                // Once the limit is reached the loop still walks the remaining entries but adds
                // nothing more.
                if (i <= curramount)
                {
                    if ((core.banList.Contains(kvp.Key) == false) && (kvp.Key != "") && (kvp.Key != null))
                    {
                        core.TradeList.Add(kvp.Key);
                        i++;
                    }
                }
            }
            string changes = "";
            foreach (string s in core.TradeList)
            {
                changes += s + "\n";
            }
            Debug.Log("New Trade List:\n" + changes);

            // New text is prepended so the latest list appears at the top.
            core.lefttext.text = "New Trade List:\n" + changes + core.lefttext.text;
        }
    }

    public void ShowPL()
    {

        string changes = "";
        // All entries are shown, highest value first, followed by the total count.
        foreach (KeyValuePair<string, int> kvp in profitCount.OrderBy(a => -a.Value))
        {
            changes += kvp.Key + " " + kvp.Value + "; ";
        }

        core.lefttext.text = "Entire Profit/Loss TRADE LIST: \n" + changes + "\nCount: " + profitCount.Count + "\n\n" + core.lefttext.text;
    }

    public void ShowUserList()
    {
        string changes = "";
        foreach (string s in core.User_TradeList)
        {
            changes += s + " ; ";
        }
        core.lefttext.text = "Entire User Trade list: \n" + changes + "\nCount: " + core.User_TradeList.Count + "\n" + core.lefttext.text;
    }
    /// <summary>
    /// Must run via StartCoroutine, since it waits on a timer and a web request before handing over
    /// to NewList.
    /// </summary>
    public System.Collections.IEnumerator GetHTML()
    {

        checkamounts();
        Debug.Log("Download new list: curramount:" + curramount + " currcount:" + currcount);
        
        profitCount = new Dictionary<string, int>();
        // ToList iterates over a copy, so removing banned or empty names from core.User_TradeList
        // inside the loop does not break enumeration.
        foreach (string s in core.User_TradeList.ToList())
        {
            if ((core.banList.Contains(s) == false) && (s != "") && (s != null))
            {
                if (profitCount.ContainsKey(s) != true)
                {
                    profitCount.Add(s, 0);
                }
            }
            else
            {
                core.User_TradeList.Remove(s);
            }
        }
        // Reserve coins are added only when the reserves toggle is on, and a coin already present
        // from the user list is not added twice.
        if (core.addReservesTick.isOn)
        {
            foreach (KeyValuePair<string, float> kvp in core.Reserves)
            {
                if ((core.banList.Contains(kvp.Key) == false) && (kvp.Key != "") && (kvp.Key != null))
                {
                    if (profitCount.ContainsKey(kvp.Key) != true)
                    {
                        profitCount.Add(kvp.Key, 0);
                    }
                }
            }
        }

        // The user coins and reserves just taken are reserved against currcount.
        int useramounts = profitCount.Count;
        Dictionary<string, string> sorted = new Dictionary<string, string>();
        string changes = "";
        if (core.autotradeTick.isOn)
        {
            yield return new WaitForSeconds(2);

            string html = "";


            Debug.Log(core.exchangeURIs[core.excNUM] + "/en/market");
            // Loads the market page of the exchange chosen by core.excNUM; the response text is
            // parsed whether or not the request succeeded.
            using (UnityWebRequest www = UnityWebRequest.Get(core.exchangeURIs[core.excNUM] + "/en/market"))
            {
                yield return www.SendWebRequest();
                Debug.Log(www.downloadHandler.text);
                html = www.downloadHandler.text;
            }
            // Each market row begins with this marker; split[0] is the text before the first row
            // and is skipped by starting at 1.
            string[] split = html.Split(new string[] { "<tr class='grey1'>" }, System.StringSplitOptions.None);
            Dictionary<string, float> sorter = new Dictionary<string, float>();
            for (int i = 1; i < split.Length; i++)
            {
                string[] split2 = split[i].Split(new string[] { "</tr>" }, System.StringSplitOptions.None);

                for (int j = 0; j < split2.Length; j++)
                {

                    string item = split2[j].Trim();
                    if ((item != "") && (item != null))
                    {
                        if (item.Contains("<tr>\n"))
                        {
                            item = item.Replace("<tr>\n", "");
                        }
                        if (item.Contains("<tr>"))
                        {
                            item = item.Replace("<tr>", "");
                        }
                        item.Trim();
                        // The cells of a row sit on separate lines; when the first line is blank
                        // after trimming, offset shifts every cell index by one.
                        string[] split3 = item.Split('\n');

                        int offset = 0;
                        split3[0] = split3[0].Trim();
                        if ((split3[0] == " ") || (split3[0] == "") || (split3[0] == null))
                        {
                            offset = 1;
                        }
                        string ticker = split3[0 + offset];

                        // Only a first cell containing "%" is treated as a ticker cell; other rows
                        // are skipped.
                        if (ticker.Contains("%"))
                        {
                            string[] split4 = ticker.Split(new string[] { "'>" }, System.StringSplitOptions.None);

                            // A row of unexpected shape starts a fresh GetHTML run and ends this
                            // one, so the whole download and parse is retried.
                            if (split4.Length <= 2)
                            {
                                StartCoroutine(GetHTML());
                                yield break;
                            }
                            // The coin name is the third piece after splitting on "'>", cut at the
                            // first slash, so a pair written "abc/xyz" gives "abc".
                            string coin = split4[2].Split('/')[0];

                            if (split3.Length <= 3 + offset)
                            {
                                StartCoroutine(GetHTML());
                                yield break;
                            }
                            // The profit text is read from the fourth cell, plus offset: the
                            // data-sort prefix is removed and the text up to the next single quote
                            // is kept.
                            string email = split3[3 + offset];
                            string[] split5 = email.Split('\'');
                            email = email.Replace("<td width='15%' data-sort='", "");
                            string profit = email.Split('\'')[0];
                            coin = coin.ToLower();
                            if ((coin.Contains("name") == false) && (core.banList.Contains(coin) == false) && (coin != "") && (coin != null))
                            {
                                bool pass = false;
                                // Coins in this fixed list set pass and are never added to sorter.
                                string[] banCoins = { "btc", "eth", "doge", "waves", "rur", "usd" };
                                foreach (string s in banCoins)
                                {
                                    if (coin == s)
                                    {
                                        pass = true;
                                    }
                                }

                                if (sorter.ContainsKey(coin) == false)
                                {
                                    // The limit is checked before adding. With 10 user coins, 5
                                    // reserves and currcount 50, adds are allowed while sorter
                                    // holds fewer than 35, so it can reach 35.
                                    if (sorter.Count + useramounts < currcount)
                                    {
                                        if (pass == false)
                                        {
                                            // float.Parse throws when the extracted text is not a
                                            // number, which ends the coroutine.
                                            sorter.Add(coin, float.Parse(profit));
                                        }
                                    }
                                }
                            }

                        }
                    }


                }
            }
            Dictionary<string, string> orderBack = new Dictionary<string, string>();
            // Entries go in highest profit first, each value kept as text.
            foreach (KeyValuePair<string, float> item in sorter.OrderBy(a => -a.Value))
            {
                float val = item.Value;
                string profit = val.ToString();
                // Very small or large floats print in exponent form, such as 1E-05, and are
                // rewritten as plain decimals.
                if (profit.Contains("E"))
                {
                    profit = ToPlainNumber(profit);
                }
                orderBack.Add(item.Key, profit);
            }


            sorted = orderBack;
        }
        Debug.Log("SORTED LIST:\n" + changes + "\nCount: " + sorted.Count);
        changes = "";


        //SHUFFLING

        {
            // Randomly permutes the values among the keys, choosing rnd from i up to the end; the
            // keys keep their order, and the values are used only in the log text.
            for (int i = 0; i < sorted.Count; i++)
            {

                KeyValuePair<string, string> kvp1 = sorted.ElementAt(i);
                string key1 = kvp1.Key;
                string temp = sorted[key1];
                int rnd = UnityEngine.Random.Range(i, sorted.Count);
                KeyValuePair<string, string> kvp2 = sorted.ElementAt(rnd);
                string key2 = kvp2.Key;
                sorted[key1] = sorted[key2];
                sorted[key2] = temp;
            }

            List<string> sortToKeep = new List<string>();
            foreach (KeyValuePair<string, string> item in sorted)
            {
                sortToKeep.Add(item.Key);
                // sortToKeep grows by one each step, so at most currcount market coins are
                // written; with currcount 50, the 51st and later are skipped.
                if (sortToKeep.Count <= currcount)
                {
                    // A market coin already present from the user or reserve lists is reset to
                    // zero rather than added twice.
                    if (profitCount.ContainsKey(item.Key) != true)
                    {
                        profitCount.Add(item.Key, 0);
                        changes = changes + item.Key + " " + item.Value + " Supply\n";
                    }
                    else
                    {
                        profitCount[item.Key] = 0;
                        changes = changes + item.Key + " " + item.Value + " Supply\n";
                    }
                }
            }
            Debug.Log("FINAL LIST:\n" + changes + "\n Count:" + profitCount.Count);
        }
        // NewList then builds core.TradeList from the rebuilt profitCount.
        NewList();
        yield return "";
    }


    /// <summary>
    /// Formats with at most eight decimal places and no trailing zeros; a value below one gets no
    /// leading zero, so 1E-05 becomes ".00001", and digits past eight places are rounded away.
    /// </summary>
    string ToPlainNumber(string n)
    {
        float bruh = float.Parse(n);
        n = string.Format("{0:#.########}", bruh);
        return n;
    }
}
