/*
 * Fetches exchange ticker prices for wallet balances and sends signed private API calls, all as
 * Unity coroutines that pass results back through CoroutineWithData. updateWallets groups balance
 * keys into pairs and hands each batch to Get_CurrencyValues. Get_CurrencyValues builds a ticker
 * URL, fetches it through HTTP_request and cuts the reply into a pair-and-price string. APICALL
 * raises and stores the nonce, fills a form and passes it to postthings, which signs and posts it.
 * Both request routines start Start_reset_extorder on ddos or 5xx markers instead of yielding a
 * result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

public partial class Core : MonoBehaviour {

    /// <summary>
    /// Sends one ticker request per 12 collected wallet pairs (coin_comp), and one for the rest,
    /// with buysell 6 (buy prices only).
    /// The counter and list reset after each request.
    /// </summary>
    private IEnumerator updateWallets(string comp) {
        // New messages are prepended, so lefttext reads newest first.
        lefttext.text = "Retrieving Wallet Values in " + comp + "..." + lefttext.text;
        Debug.Log("Retrieving Wallet Values...");
        if (balances == null) {
            Debug.Log("Balances Empty");
            yield return "balances empty";
            yield break;
        }
        int it = 0;
        int left = balances.Count;
        List<string> list = new List<string>();
        foreach (KeyValuePair<string, float> wallet in balances) {
            list.Add(wallet.Key + "_" + comp);
            it++;
            // left counts down on every balance and it counts up per batch, so a request goes out
            // at 12 pairs or at the last balance; 25 balances give batches of 12, 12 and 1.
            if (--left == 0 || it == 12) {
                var getwarlocked = new CoroutineWithData(this, Get_CurrencyValues(list, 6));
                yield return getwarlocked.coroutine;
                // result is the last value the inner routine yielded; when Get_CurrencyValues ends
                // without yielding a string, that value is the Coroutine it waited on, so huh is
                // null.
                var huh = getwarlocked.result as string;
                // invalidCoins gains entries when Get_CurrencyValues sees an off or invalid pair,
                // so RemoveList runs after the batch that reported it.
                if (invalidCoins.Count >= 1) {
                    RemoveList();
                }
                Debug.Log(huh);
                it = 0;
                list = new List<string>();
            }
        }
        yield break;
    }

    /// <summary>
    /// Yields "pair,price;pair,price", where buysell 6 takes the seventh field, 7 the eighth, and
    /// 67 both, separated by a comma; error replies yield a marker, the raw text, or nothing after
    /// starting a reset.
    /// </summary>
    IEnumerator Get_CurrencyValues(List<string> list, int buysell) {

        string result = "";
        string reterrs = "";
        string skankroll = "";

        // The copy is iterated so same-coin pairs such as btc_btc can be removed from list, which
        // is the caller's own list, without changing the collection being enumerated.
        var orig = new List<string>();
        foreach (string hj in list) {
            orig.Add(hj);
        }
        foreach (string hj in orig) {
            string[] obj = hj.Split('_');
            if (obj[0] == obj[1]) {
                list.Remove(hj);
            }

        }

        // Pairs are joined with hyphens: [eth_btc, ltc_btc] becomes "eth_btc-ltc_btc" once the
        // trailing hyphen is cut.
        foreach (string l in list) {
            result += l + "-";
        }
        result = result.Substring(0, result.Length - 1);

        var htreq = new CoroutineWithData(this, HTTP_request(exchangeURIs[excNUM] + "/api/3/ticker/" + result));
        yield return htreq.coroutine;

        var restult = htreq.result as string;

        if (restult != null && restult.ToLower().Contains("empty pair list")) {
            // checkingPairs keeps a second CheckPairs from starting while one runs.
            if (!checkingPairs) {
                StartCoroutine(CheckPairs(list));
            }
            yield return "empty pair list";
            yield break;
        }

        Debug.Log("Get_CurrencyValues: " + restult);

        if (restult == null) {
            StartCoroutine(Start_reset_extorder());
            yield break;
        }
        if (restult.Trim() == "") {
            StartCoroutine(Start_reset_extorder());
            yield break;
        }

        if (restult.ToLower().Contains("ddos")) {
            StartCoroutine(Start_reset_extorder());
            yield break;
        }

        // The coin is taken from the fourth colon-separated piece, up to its first underscore, and
        // recorded once; the reply is yielded unchanged.
        if (restult.ToLower().Contains("pair is off") || restult.ToLower().Contains("invalid pair name")) {
            restult.Trim();
            string[] aswc = restult.Split(':')[3].Split('_');
            aswc[0] = aswc[0].Trim();
            if (!invalidCoins.Contains(aswc[0])) {
                invalidCoins.Add(aswc[0]);
            }
            yield return restult;
            yield break;
        }

        // Without quotes the text can be cut on plain markers: "}," ends each pair object and ":{"
        // separates the pair name from its fields.
        restult = restult.Replace("\"", "");

        foreach (string pair in restult.Split(new string[] { "}," }, System.StringSplitOptions.None)) {

            string[] pairdata = pair.Split(new string[] { ":{" }, System.StringSplitOptions.None);
            string[] splitter = pairdata[0].Split("_"[0]);
            string a = pairdata[0];
            string coin = splitter[0];
            coin = coin.Replace("{", "");
            coin.ToLower();

            // Pieces without a field list are skipped; fields are read by position, taking the
            // value after the colon.
            if (pairdata.Length > 1 && pairdata[1].Contains(",")) {
                string[] stuff = pairdata[1].Split(',');
                string hi = stuff[6];
                float hi2 = float.Parse(stuff[6].Split(':')[1]);
                // A float printed in exponent form, such as 1E-05, is passed through
                // ExpandExponent and parsed again.
                if (hi2.ToString().Contains("E")) {
                    hi2 = float.Parse(ExpandExponent(hi2.ToString()));
                }

                float hi3 = float.Parse(stuff[7].Split(':')[1]);
                if (hi3.ToString().Contains("E")) {
                    hi3 = float.Parse(ExpandExponent(hi3.ToString()));
                }

                // With buysell 67 a pair adds e.g. "eth_btc,0.03,0.031;"; the final ';' is cut
                // after the loop.
                reterrs += a + ",";

                if (buysell == 6 || buysell == 67) {
                    if (balances.ContainsKey(coin)) {
                        // Amount times price goes only into the log string, never into the yielded
                        // result.
                        var forVal = balances[coin] * hi2; //value^= amount * rate
                        skankroll += coin + " BuyOrder: " + hi2 + "price * " + balances[coin] + "qty = " + forVal + " " + h + "\n";
                    }
                    reterrs += hi2.ToString();
                }
                if (buysell == 67) {
                    reterrs += ",";
                }
                if (buysell == 7 || buysell == 67) {
                    if (balances.ContainsKey(coin)) {
                        var forVal = balances[coin] * hi3; //value^= amount * rate
                        skankroll += coin + " SellOrder: " + hi3 + " * " + balances[coin] + "qty = " + forVal + " " + h + "\n";
                    }
                    reterrs += hi3.ToString();
                }

                reterrs += ";";
            }
        }
        Debug.Log("Get_CurrencyValues returnlist: " + skankroll);
        reterrs = reterrs.Substring(0, reterrs.Length - 1);
        yield return reterrs;
    }
    /// <summary>
    /// Yields the body whatever the HTTP status; an empty pair list reply is yielded unless
    /// checkingPairs is set, ddos, stream and 500, 503, 504 or 522 markers start a reset and yield
    /// nothing, and other error texts are yielded like normal replies.
    /// </summary>
    IEnumerator HTTP_request(string uri) {
        Debug.Log("HTTP_request: " + uri);
        string ret = "";
        using (UnityWebRequest www = UnityWebRequest.Get(uri)) {
            yield return www.SendWebRequest();
            ret = www.downloadHandler.text;
        }

        if (ret.ToLower().Contains("error") || ret.ToLower().Contains("ddos")) {
            Debug.Log("HTTP ERROR: " + ret);
            if (ret.ToLower().Contains("empty pair list")) {
                if (!checkingPairs) {
                    yield return ret;
                    yield break;
                }
            }

            if (ret.ToLower().Contains("ddos") || ret.ToLower().Contains("error getting response stream") || ret.ToLower().Contains("(522)") || ret.ToLower().Contains("(504)") || ret.ToLower().Contains("(503)") || ret.ToLower().Contains("(500)")) {
                Debug.Log("HTTP ERROR RESTART");
                StartCoroutine(Start_reset_extorder());
                yield break;
            }
        }

        // Counts only replies that reach this yield.
        _drawcount++;
        yield return ret;
    }

    /// <summary>
    /// param and val are parallel name and value arrays; val needs at least as many entries as
    /// param.
    /// </summary>
    IEnumerator APICALL(string[] param, string[] val) {
        // 2147483646 is one below int.MaxValue, so the nonce is never raised past the int range.
        if (nonce == 2147483646) {
            Debug.Log("KEY EXPIRED");
            openPopUp("API KEY EXPIRED", 0f);
            StopProgram();
            yield break;
        }

        // The nonce is saved to PlayerPrefs and shown before sending, so a later run continues
        // above it.
        nonce = nonce + 1;
        PlayerPrefs.SetInt("nonce", nonce);
        nonceField.GetComponent<InputField>().text = nonce.ToString();
        WWWForm formData = new WWWForm();

        for (int i = 0; i < param.Length; i++) {
            formData.AddField(param[i], val[i]);
        }
        formData.AddField("nonce", nonce);

        var result = new CoroutineWithData(this, postthings(exchangeURIs[excNUM] + "/tapi" + referral, formData));
        yield return result.coroutine;

        var huh = result.result as string;
        // A null or blank reply, including when postthings stopped early, starts a reset.
        if (huh == null || huh.Trim() == "") {
            StartCoroutine(Start_reset_extorder());
            yield break;
        }
        // Error replies end without a result, except those about a total below the minimum, which
        // fall through and are yielded.
        if (huh.Contains("Error") && !huh.Contains("less than minimal total")) {
            Debug.Log("API ERROR: " + huh);
            yield break;
        }
        if (huh == "") {
            Debug.Log("APICALL returned NULL");
            yield return "ERROR";
            yield break;
        }
        if (huh.Contains("Cloudflare")) {
            Debug.Log("Rate Limit " + huh);
            yield return "ERROR";
            yield break;
        }
        if (huh.Contains("Trade api is disabled for this pair")) {
            Debug.Log("Trade api is disabled for this pair" + huh);
            yield return "ERROR";
            yield break;
        }
        // The text is yielded first; StopProgram runs when the routine is stepped again, which
        // CoroutineWithData.Run does right after storing the result.
        if (huh.ToLower().Contains("invalid nonce")) {
            Debug.Log("invalid nonce " + huh);
            if (huh.ToLower().Contains("invalid nonce")) {
                lefttext.text = "INVALID NONCE, SET A HIGHER NONCE VALUE\n" + lefttext.text;
            }
            yield return huh;
            StopProgram();
            yield break;
        }

        yield return huh;
    }

    /// <summary>
    /// Posts formData with a Sign header holding the HMAC-SHA512 of the body, keyed by the UTF-8
    /// secret text, and a Key header; an empty secret stops before sending.
    /// </summary>
    public IEnumerator postthings(string uri, WWWForm formData) {
        string ret = "";
        var form = formData;
        using (UnityWebRequest www = UnityWebRequest.Post(uri, formData)) {
            if (apisecret.GetComponent<InputField>().text == "" || apisecret.GetComponent<InputField>().text == null) {
                yield break;
            }
            using (HMACSHA512 hmacsha512 = new HMACSHA512(Encoding.UTF8.GetBytes(apisecret.GetComponent<InputField>().text))) {
                // form.data is the encoded body that Post sends, so the signature covers exactly
                // the posted bytes.
                var data = form.data;

                // BitConverter gives "AB-CD-...", which becomes "abcd...".
                var result = System.BitConverter.ToString(hmacsha512.ComputeHash(data)).Replace("-", string.Empty).ToLower();

                www.SetRequestHeader("Sign", result);
            }
            www.SetRequestHeader("Key", apikey.GetComponent<InputField>().text);

            yield return www.SendWebRequest();

            ret = www.downloadHandler.text;

            // The body is read even on network or HTTP errors and goes through the checks below.
            if (www.isNetworkError || www.isHttpError) {
                lefttext.text = www.error + "\n" + lefttext.text;
                UnityEngine.Debug.Log(www.error);
            } else {
                lefttext.text = "Form upload complete!\n" + lefttext.text;
                Debug.Log("Form upload complete! " + ret);
            }
        }

        if (ret.ToLower().Contains("error") || ret.ToLower().Contains("ddos")) {
            Debug.Log("HTTP ERROR: " + ret);
            lefttext.text = "HTTP ERROR: " + ret + "\n" + lefttext.text;
            if (ret.ToLower().Contains("ddos") || ret.ToLower().Contains("error getting response stream") || ret.ToLower().Contains("(522)") || ret.ToLower().Contains("(504)") || ret.ToLower().Contains("(503)") || ret.ToLower().Contains("(500)")) {
                Debug.Log("HTTP ERROR RESTART");
                StartCoroutine(Start_reset_extorder());
                yield break;
            }
        }

        _drawcount++;
        yield return ret;
    }
}

/// <summary>
/// Callers yield coroutine and then read result; the owner starts Run in the constructor.
/// </summary>
public class CoroutineWithData {

    public Coroutine coroutine { get; private set; }
    public object result;
    private IEnumerator target;
    public CoroutineWithData(MonoBehaviour owner, IEnumerator target) {
        this.target = target;
        this.coroutine = owner.StartCoroutine(Run());
    }

    private IEnumerator Run() {
        // Each value is stored and re-yielded so Unity still waits on nested coroutines or
        // requests; result keeps the last one.
        while (target.MoveNext()) {
            result = target.Current;
            yield return result;
        }
    }
}
