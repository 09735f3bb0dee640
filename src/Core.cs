/*
 * Restores saved settings from PlayerPrefs into the UI, handles button and key input, and starts
 * the trading coroutines defined elsewhere in the partial class. OnEnable forces the invariant
 * culture and starts DoAwake, which waits one frame and then calls initializeVariables to fill the
 * toggles, timer, nonce, profit margin, trade list and reserves. initializeVariables turns on
 * saving and sets isLoaded only at its end, and Update does nothing before that. Most UI handlers
 * write their change to PlayerPrefs at once, and SaveChoices stores the toggles and fields on
 * start and on quit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Net.Security;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
public partial class Core : MonoBehaviour{
    private int _drawcount;
    /// <summary>
    /// Counter kept in sync with the nonce input field and the "nonce" PlayerPrefs key; it starts
    /// at 1 when nothing is stored.
    /// </summary>
    private int nonce;
    private float _tradetimer;
    /// <summary>
    /// Seconds counted by Update while isWorking is true; StartProgram resets it to 0.
    /// </summary>
    private float saleTimer;
    public GameObject maxTimer;
    private float _totaltotalvalue;
    private bool isQuick;
    public AudioClip dingSFX;
    public AudioClip errorSFX;
    public AudioClip boopSFX;
    public AudioClip cashregSFX;
    public AudioSource audiosource;
    public AutoList autolist;
    public Text righttext;
    public Text lefttext;
    public Text timertext;
    public Text totalText;
    public Text highestText;
    Text highestpair;
    public GameObject currnameinput;
    public GameObject profitinput;
    public GameObject reservesCurrencyField;
    public GameObject reservesBaseField;
    public GameObject reservesRateField;
    public GameObject nonceField;
    public GameObject apikey;
    public GameObject apisecret;
    public GameObject maxBuyAmountField;
    public Toggle autotradeTick;
    public Toggle fullcircleTick;
    public Toggle addReservesTick;
    public Toggle removeReservesTick;
    public Toggle doublesTick;
    public Toggle waittosell;
    public Toggle transfersTick;
    public Toggle BlockAllTrades;
    public Toggle BlockROM;
    public GameObject download_PC;
    public GameObject update_PC;
    public GameObject download_android;
    public GameObject update_android;
    /// <summary>
    /// Stays false until initializeVariables has finished, so SaveChoices cannot write the unloaded
    /// UI defaults over the stored choices.
    /// </summary>
    private bool allowSave;
    /// <summary>
    /// Gates Update so that no timer or quick-key handling runs before the settings are restored.
    /// </summary>
    private bool isLoaded;
    private bool tutorialgo;
    public Dropdown comp_drop;
    public GameObject popup;
    Text popuptext;
    private Transform popupText_wrap;
    private Transform popupinput_wrap;
    private Transform popupbutton_wrap;
    private Transform popupinput_wrap2;
    private Transform popupbutton_wrap2;
    /// <summary>
    /// Tutorial page shown by the next TutorialGo call; it runs 0 to 6 and then wraps back to 0.
    /// </summary>
    int tutorialStage = 0;
    bool isWorking = false;
    private bool isTutorial;
    private bool isDoneTutorial;
    private bool isHitLimit;
    private string exc;
    int loopval;
    void OnEnable(){
        // The exchange's numbers use a dot, so they are read and written in the invariant culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        StartCoroutine(DoAwake());
    }
    /// <summary>
    /// Reads the saved "comptype" string, lowercases it and stores it in h. It then waits one frame
    /// so the scene's UI objects exist before initializeVariables touches them.
    /// </summary>
    public System.Collections.IEnumerator DoAwake(){
        if (UnityEngine.PlayerPrefs.HasKey("comptype")){
            string comp = UnityEngine.PlayerPrefs.GetString("comptype");
            Debug.Log("S comp: " + comp);
            h = comp.ToLower();
        }
        yield return null;
        initializeVariables();
    }
    
    public void change_comp(){
        // saleTimer jumps to e, so only half of e remains before the 1.5×e check in Update fires
        // (450 s when e is 900).
        saleTimer = e;
        int cnum = comp_drop.value;
        string comp_new = comp_drop.options[cnum].text;
        // The dropdown label is stored lowercased, so the "maxBuyAmount" + h keys and the "usd",
        // "rur" and "btc" comparisons in set_comp match it.
        h = comp_new.ToLower();
        PlayerPrefs.SetString("comptype", h);
        Debug.Log("Comp: " + h);
        tutorialgo = false;
    }

    /// <summary>
    /// A stored per-h value wins. Otherwise the amount is a tenth of _totaltotalvalue, with a floor
    /// for three values of h. For example, a total of 50 gives 5, and with h "usd" a total of 15
    /// gives 1.5, which is below 2 and so becomes 1.
    /// </summary>
    public void set_comp(){
        Debug.Log("Setting Max Buy Amount");
        if (UnityEngine.PlayerPrefs.HasKey("maxBuyAmount" + h)){
            string maxbamount = UnityEngine.PlayerPrefs.GetString("maxBuyAmount" + h);
            maxBuyAmount = float.Parse(maxbamount);
            Debug.Log("Max Buy Amount: " + maxBuyAmount);
            maxBuyAmountField.GetComponent<InputField>().text = maxBuyAmount.ToString();
            return;
        }
        Debug.Log("Calculating maxBuyAmount, totalbalance: " + _totaltotalvalue);
        maxBuyAmount = _totaltotalvalue/10;
        Debug.Log("Max Buy Amount: " + maxBuyAmount);
        if (h == "usd" && maxBuyAmount < 2){
            maxBuyAmount = 1;
        }
        if (h == "rur" && maxBuyAmount < 100){
            maxBuyAmount = 100;
        }
        if (h == "btc" && maxBuyAmount < .0001f){
            maxBuyAmount = .0001f;
        }
        Debug.Log("maxBuyAmount: " + maxBuyAmount);

        maxBuyAmountField.GetComponent<InputField>().text = maxBuyAmount.ToString();
    }
    /// <summary>
    /// The order matters. The toggles load first because the reserves step reads addReservesTick,
    /// and h is read before the "maxBuyAmount" + h key is built from it.
    /// </summary>
    void initializeVariables(){
        if (UnityEngine.PlayerPrefs.HasKey("apikey") && UnityEngine.PlayerPrefs.HasKey("apisecret")){
            apikey.GetComponent<InputField>().text = UnityEngine.PlayerPrefs.GetString("apikey");
            apisecret.GetComponent<InputField>().text = UnityEngine.PlayerPrefs.GetString("apisecret");
        }
        // Each toggle key holds 1 or 0, written by SaveChoices through Convert.ToInt32; a missing
        // key leaves the toggle as the scene set it.
        if (UnityEngine.PlayerPrefs.HasKey("autotradeTick")){
            if (UnityEngine.PlayerPrefs.GetInt("autotradeTick") == 1){
                autotradeTick.isOn = true;
            }else{
                autotradeTick.isOn = false;
            }
        }
        if (UnityEngine.PlayerPrefs.HasKey("fullcircleTick")){
            if (UnityEngine.PlayerPrefs.GetInt("fullcircleTick") == 1){
                fullcircleTick.isOn = true;
            }else{
                fullcircleTick.isOn = false;
            }
        }
        if (UnityEngine.PlayerPrefs.HasKey("addReservesTick")){
            if (UnityEngine.PlayerPrefs.GetInt("addReservesTick") == 1){
                addReservesTick.isOn = true;
            }else{
                addReservesTick.isOn = false;
            }
        }

        if (UnityEngine.PlayerPrefs.HasKey("removeReservesTick")){
            if (UnityEngine.PlayerPrefs.GetInt("removeReservesTick") == 1){
                removeReservesTick.isOn = true;
            }else{
                removeReservesTick.isOn = false;
            }
        }
        if (UnityEngine.PlayerPrefs.HasKey("doublesTick")){
            if (UnityEngine.PlayerPrefs.GetInt("doublesTick") == 1){
                doublesTick.isOn = true;
            }else{
                doublesTick.isOn = false;
            }
        }
        if (UnityEngine.PlayerPrefs.HasKey("waittosell")){
            if (UnityEngine.PlayerPrefs.GetInt("waittosell") == 1){
                waittosell.isOn = true;
            }else{
                waittosell.isOn = false;
            }
        }
        if (UnityEngine.PlayerPrefs.HasKey("transfersTick")){
            if (UnityEngine.PlayerPrefs.GetInt("transfersTick") == 1){
                transfersTick.isOn = true;
            }else{
                transfersTick.isOn = false;
            }
        }
        if (UnityEngine.PlayerPrefs.HasKey("maxTimer")){
            maxTimer.GetComponent<InputField>().text = UnityEngine.PlayerPrefs.GetString("maxTimer");
        }else{
            // The default of "900" is parsed by setTimer, so Update's restart threshold becomes
            // 1350 seconds.
            maxTimer.GetComponent<InputField>().text = "900";
        }
        setTimer();

        if (UnityEngine.PlayerPrefs.HasKey("comptype")){
            h = UnityEngine.PlayerPrefs.GetString("comptype");
        }
        if (UnityEngine.PlayerPrefs.HasKey("maxBuyAmount" + h)){
            string maxbamount = UnityEngine.PlayerPrefs.GetString("maxBuyAmount" + h);
            maxBuyAmount = float.Parse(maxbamount);
            maxBuyAmountField.GetComponent<InputField>().text = maxBuyAmount.ToString();
        }
        if (UnityEngine.PlayerPrefs.HasKey("nonce")){
            nonce = UnityEngine.PlayerPrefs.GetInt("nonce");
            Debug.Log("Loaded Nonce: " + nonce);
            nonceField.GetComponent<InputField>().text = "" + nonce;
            Debug.Log("Loaded Nonce: " + nonce);
        }else{
            nonce = 1;
            nonceField.GetComponent<InputField>().text = nonce.ToString();
            UnityEngine.PlayerPrefs.SetInt("nonce",1);
        }

        if (UnityEngine.PlayerPrefs.HasKey("profitMargin")){
            f = 0f;
            // A stored margin of 0 or less is not shown; UpdateProfitMargin rebuilds it from the
            // field and the minimum instead.
            f = UnityEngine.PlayerPrefs.GetFloat("profitMargin");
            if (f > 0){
                profitinput.GetComponent<InputField>().text = f.ToString() + "%";
                lefttext.text = "Profit Margin Loaded: " + f + "\n" + lefttext.text;
            }else{
                UpdateProfitMargin();
            }
        }else{
            UpdateProfitMargin();
        }

        // The list is stored comma-joined. Empty pieces are skipped, so "abc,,def" yields two
        // entries; a value without commas is one entry unless it is empty.
        if (UnityEngine.PlayerPrefs.HasKey("tradelist")){
            string userlist = UnityEngine.PlayerPrefs.GetString("tradelist");
            if (userlist.Contains(",")){
                string[] vals = userlist.Split(","[0]);
                foreach(string val in vals){
                    if (val != null && val != ""){
                        User_TradeList.Add(val);
                    }
                }
            }else if(userlist != ""){
                User_TradeList.Add(userlist);
            }
        }
        // Entries are "name,value" joined by ';'. If a name repeats, the larger value is kept, so
        // "abc,0.5;abc,0.8;" leaves abc at 0.8. The trailing ';' gives an empty piece, which is
        // skipped.
        if (UnityEngine.PlayerPrefs.HasKey("reservesList")){
            reservesList = UnityEngine.PlayerPrefs.GetString("reservesList");
            string[] reslist = reservesList.Split(";"[0]);
            foreach (string res in reslist){
                if (res != "" && res != ";"){
                    Debug.Log("Loaded Reserve: " + res);
                    string[] reserve = res.Split(","[0]);
                    if (!Reserves.ContainsKey(reserve[0])){
                        // With addReservesTick on, each newly loaded reserve name is also put into
                        // the user trade list, once.
                        Reserves.Add(reserve[0],float.Parse(reserve[1]));
                        if (addReservesTick.isOn == true){
                            if(!User_TradeList.Contains(reserve[0])){
                                User_TradeList.Add(reserve[0]);
                            }
                        }
                    }else if(float.Parse(reserve[1]) > Reserves[reserve[0]]){
                        Reserves[reserve[0]] = float.Parse(reserve[1]);
                    }
                }
            }
        }

        //Tutorial Notices
        if (!UnityEngine.PlayerPrefs.HasKey("tutfinished")){
            Debug.Log("Tutorial Not Finished");
            TutorialGo();
        }
        allowSave = true;
        // Advances excNUM once, so the first index used after loading is one past the value excNUM
        // held before this call.
        switch_exchangeURI();
        StartCoroutine(update_channeling(false));
        isLoaded = true;
    }
    void switch_exchangeURI(){
        excNUM += 1;
        // Each switch resets _drawcount to 0.
        _drawcount = 0;
        // excNUM runs through every entry and then returns to 0; with a three-entry array the
        // order is 0, 1, 2, 0.
        if (excNUM >= exchangeURIs.Length){
            excNUM = 0;
        }
    }
    /// <summary>
    /// The field is parsed as a float in the invariant culture set in OnEnable, so "900.5" works
    /// and text that is not a number throws FormatException.
    /// </summary>
    public void setTimer(){
        string timer1 = maxTimer.GetComponent<InputField>().text;
        e = float.Parse(timer1);
    }
    private void Update (){
        if(!isLoaded){
            return;
        }
        if (isWorking == true){
            // The counter grows by real frame time, so after 1350 seconds with e at 900 it exceeds
            // e*1.5.
            saleTimer += 1*Time.deltaTime;
            timertext.text = Mathf.Round(saleTimer) + "/";
            if (saleTimer > e*1.5f){
                Debug.Log("saleTimer > (maxTimer*1.5f)");
                // The early return skips the quick-key handling for this frame. saleTimer is not
                // reset here, so the check holds again on later frames until something else lowers
                // it.
                StartCoroutine(Get_PrimaryWallets());
                return;
            }
        }
        // 'q' toggles the mode. Disabling returns at once; enabling falls through, but 'q' has no
        // action in the block below.
        if(Input.GetKeyDown("q")){
            if (isQuick){
                isQuick = false;
                lefttext.text = "Quick Key Mode Disabled\n" + lefttext.text;
                return;
            }
            isQuick = true;
            lefttext.text = "Quick Key Mode Enabled\n" + lefttext.text;
        }
        if (isQuick == true){
            // GetKey rather than GetKeyDown, so holding '=' adds 10 seconds on every frame.
            if (Input.GetKey("=")){
                saleTimer += 10;
            }
            if(Input.GetKeyDown("i")){
                StartCoroutine(get_minInfo(true));
            }
            if(Input.GetKeyDown("b")){
                lefttext.text = "get_balances \n" + lefttext.text;
                StartCoroutine(retrieveBalances());
            }
            if(Input.GetKeyDown("v")){
                lefttext.text = "Retrieve values of each wallet in " + h + " \n" + lefttext.text;
                StartCoroutine(updateWallets(h));
            }
            if(Input.GetKeyDown("p")){
                lefttext.text = "findprofits \n" + lefttext.text;
                StartCoroutine(FindProfits());
            }
            if(Input.GetKeyDown("a")){
                lefttext.text = "Populate Trade List \n" + lefttext.text;
                StartCoroutine(autolist.GetHTML());
            }
            if(Input.GetKeyDown("l")){
                lefttext.text = "show complete profit / loss trade List \n" + lefttext.text;
                autolist.ShowPL();
            }
            if(Input.GetKeyDown("u")){
                lefttext.text = "show user trade List \n" + lefttext.text;
                autolist.ShowUserList();
            }
            if(Input.GetKeyDown("c")){
                StartCoroutine(CheckPairs(TradeList));
            }
            if(Input.GetKeyDown("r")){
                lefttext.text = "\nWanted Base Currencies:\n" + lefttext.text;
                Debug.Log("Refill Base Currencies:");
                // Entries are sorted by ascending value and each one is prepended, so the highest
                // value ends up on top. For example, a:1 and b:3 print b above a, with the
                // "Refill" header above both and the "Wanted" line below them.
                foreach(KeyValuePair<string, int> entry in errorbalances.OrderBy(a => a.Value)){
                    Debug.Log(entry);
                    lefttext.text = entry.Key + " Priority:" + entry.Value + "\n" + lefttext.text;
                }
                lefttext.text = "Refill Base Currencies:\n" + lefttext.text;
            }
            if(Input.GetKeyDown("s")){
                lefttext.text = "starting... \n\n" + lefttext.text;
                StartCoroutine(FindProfits());
            }
        }
    }
    public void GetBalances(){
        StartCoroutine(retrieveBalances());
    }
    public void Display_Reserves(){
        string reserveMessage = "";
        foreach(KeyValuePair<string, float> Res in Reserves){
            float resvalue = 0;
            // Current values are looked up under "name_" + h, for example "abc_usd". A missing or
            // zero value prints only the stored reserve amount.
            if(storedValues.ContainsKey(Res.Key + "_" + h)){
                resvalue = storedValues[Res.Key + "_" + h];
            }
            if (resvalue != 0){
                reserveMessage = reserveMessage + Res.Key + " " + Res.Value + " " + h + " / Current: " + resvalue + " " + h + "\n";
            }else{
                reserveMessage = reserveMessage + Res.Key + " " + Res.Value + " " + h + "\n";
            }
        }
        lefttext.text = "Reserves:\n" + reserveMessage + "\n" + lefttext.text;
    }
    /// <summary>
    /// Input is lowercased and trimmed before the blank and duplicate checks, so " ABC " and "abc"
    /// count as the same entry.
    /// </summary>
    public void UI_add_Curr(){
        string val = currnameinput.GetComponent<InputField>().text;
        val = val.ToLower();
        val = val.Trim();
        if (val == null || val == ""){
            lefttext.text = "Cannot Be Blank\n" + lefttext.text;
            return;
        }
        if (User_TradeList.Contains(val)){
            lefttext.text = val + " already added\n" + lefttext.text;
            return;
        }
        User_TradeList.Add(val);
        if (!autolist.profitCount.ContainsKey(val)){
            autolist.profitCount.Add(val,0);
        }
        string end = "";
        foreach(string item in User_TradeList){
            end = end + item + ",";
        }
        // Drops the trailing comma, so ["abc","def"] is saved as "abc,def", the format
        // initializeVariables splits back apart.
        end = end.Substring(0, end.Length-1);
        PlayerPrefs.SetString("tradelist",end);
        lefttext.text = val + " Added\n" + lefttext.text;
        currnameinput.GetComponent<InputField>().text = "";
        audiosource.PlayOneShot(boopSFX);
    }
    public void UI_del_curr(){
        string val = currnameinput.GetComponent<InputField>().text;
        val = val.ToLower();
        val = val.Trim();
        if (val == null || val == ""){
            lefttext.text = "Cannot Be Blank\n" + lefttext.text;
            return;
        }
        if (!User_TradeList.Contains(val)){
            lefttext.text = "User List Does Not Contain " +val + "\n" + lefttext.text;
            return;
        }
        User_TradeList.Remove(val);
        if (autolist.profitCount.ContainsKey(val)){
            autolist.profitCount.Remove(val);
        }
        Debug.Log("Removed " + User_TradeList.Count);
        string end = "";
        // When the last entry is removed, the key is deleted, because an empty list leaves no
        // trailing comma to cut off.
        if (User_TradeList.Count >= 1){
            foreach(string item in User_TradeList){
                end = end + item + ",";
            }
            end = end.Substring(0, end.Length-1);
            PlayerPrefs.SetString("tradelist",end);
        }else if(UnityEngine.PlayerPrefs.HasKey("tradelist")){
            UnityEngine.PlayerPrefs.DeleteKey("tradelist");
        }
        lefttext.text = val + " Deleted\n" + lefttext.text;
        Debug.Log(val + " Deleted");
        currnameinput.GetComponent<InputField>().text = "";
        audiosource.PlayOneShot(boopSFX);
    }
    /// <summary>
    /// The floor is 0.5, or 0.6 when fullcircleTick is on. An empty field is filled with the floor,
    /// and a trailing '%' is dropped before parsing, so "0.3%" becomes 0.5 and the field is
    /// rewritten. f ends up equal to the parsed or raised field value.
    /// </summary>
    public void UpdateProfitMargin(){
        float minimum = .5f;
        if (fullcircleTick.isOn == true){
            minimum = .6f;
        }
        if (f < minimum){
            f = minimum; 
        }
        if (profitinput.GetComponent<InputField>().text == ""){
            profitinput.GetComponent<InputField>().text = minimum.ToString();
        }
        float profin = float.Parse(profitinput.GetComponent<InputField>().text.TrimEnd('%'));
        if (profin < minimum){
            profin = minimum;
            profitinput.GetComponent<InputField>().text = profin.ToString();
        }
        f = profin;
        PlayerPrefs.SetFloat("profitMargin",f);
        lefttext.text = "Profit Margin Saved: " + profin + "\n" + lefttext.text;
        audiosource.PlayOneShot(boopSFX);
    }
    public void StartProgram(){
        saleTimer = 0;
        isWorking = true;
        // Choices are saved before the key check, so the fields are stored even when the popup
        // stops the start.
        SaveChoices();
        if (apikey.GetComponent<InputField>().text == "" || apisecret.GetComponent<InputField>().text == ""){
            openPopUp("You need to enter API Key and API Secret from Yobit\n\nGo to the Yobit website > sign in > hover your user name > click 'api keys'\n",0);
            return;
        }
        lefttext.text = "starting... \n\n" + lefttext.text;
        audiosource.PlayOneShot(boopSFX);
        StartCoroutine(FindProfits());
    }
    public void StopProgram(){
        isWorking = false;
        lefttext.text = "stopping... \n\n" + lefttext.text;
        audiosource.PlayOneShot(boopSFX);
        // Stops every coroutine on this component, including a pending delayPopUp and anything
        // started from Update or initializeVariables.
        StopAllCoroutines();
    }
    public void DisplayLog(){
        string logMessage = "";
        // Reverses a copy so Log keeps its order. For example, a Log of [a,b,c] prints "c", "b",
        // "a" top to bottom under the "Log:" header.
        List<string> l1 = new List<string>();
        foreach(string entry in Log){
            l1.Add(entry);
        }
        l1.Reverse(0,l1.Count);
        foreach(string entry in l1){
            logMessage = logMessage + entry + "\n";
        }
        lefttext.text = logMessage + "\n" + lefttext.text;
        lefttext.text = "Log:\n" + lefttext.text;
    }
    void OnApplicationQuit() {
        SaveChoices();
    }

    public void SaveChoices(){
        if(!allowSave){
            return;
        }
        // Convert.ToInt32(bool) gives 1 or 0, the values initializeVariables compares against.
        int valueToStore = System.Convert.ToInt32(autotradeTick.isOn);
        PlayerPrefs.SetInt("autotradeTick",valueToStore);
        valueToStore = System.Convert.ToInt32(fullcircleTick.isOn);
        PlayerPrefs.SetInt("fullcircleTick",valueToStore);
        valueToStore = System.Convert.ToInt32(addReservesTick.isOn);
        PlayerPrefs.SetInt("addReservesTick",valueToStore);
        valueToStore = System.Convert.ToInt32(removeReservesTick.isOn);
        PlayerPrefs.SetInt("removeReservesTick",valueToStore);
        valueToStore = System.Convert.ToInt32(doublesTick.isOn);
        PlayerPrefs.SetInt("doublesTick",valueToStore);
        valueToStore = System.Convert.ToInt32(waittosell.isOn);
        PlayerPrefs.SetInt("waittosell",valueToStore);
        valueToStore = System.Convert.ToInt32(transfersTick.isOn);
        PlayerPrefs.SetInt("transfersTick",valueToStore);
        PlayerPrefs.SetFloat("profitMargin",f);
        PlayerPrefs.SetString("apikey",apikey.GetComponent<InputField>().text);
        PlayerPrefs.SetString("apisecret",apisecret.GetComponent<InputField>().text);
        PlayerPrefs.SetString("maxTimer",maxTimer.GetComponent<InputField>().text);
        Debug.Log("choices saved");

    }
    /// <summary>
    /// Each call shows the page for tutorialStage and then advances it. A page recolours its labels
    /// yellow or red, and the next page sets them back to color1 or black. Stage 6 sets the stage
    /// to -1, which the final increment turns into 0, hides the popup and stores "tutfinished" so
    /// initializeVariables stops opening it.
    /// </summary>
    public void TutorialGo(){
        Color color1 = new Color(0, 1, 0.1387968f);
        // Activate Popup window.
        popup.SetActive(true);
        // Children 0, 1 and 2 are fetched once and cached; the ! test uses Unity's object-to-bool
        // conversion, which is false for missing references.
        if(!popupText_wrap){
            popupText_wrap = popup.transform.GetChild(0);
        }
        if(!popuptext){
            popuptext = popupText_wrap.gameObject.GetComponent<Text> ();
        }
        if(!popupinput_wrap){
            popupinput_wrap = popup.transform.GetChild(1);
        }
        popupinput_wrap.gameObject.SetActive(true);
        if(!popupbutton_wrap){
            popupbutton_wrap = popup.transform.GetChild(2);
        }
        popupbutton_wrap.gameObject.SetActive(true);

        if(tutorialStage == 0){
            popuptext.text = "Welcome to Swap Bot\n\nThis app is designed to find spreads between common currency pairs and trade them for a profit\nYou can pick whatever currencies the exchange offers and you can select to have the bot automatically select them for you.";
        }
        if(tutorialStage == 1){
            popuptext.text = "TUTORIAL:\n\nAt the top left:\n\nPROFIT MARGIN - this is the lowest allowable profit to be traded, remember that .4% in exchange fees is taken from this\n\nNONCE - this is the API nonce, if you use your api key for something else this will have to be increased to the the last nonce used. It is best to create an api key used only for this bot\n\n";
            GameObject.Find("InputField_ProfitMargin").transform.Find("Text (1)").GetComponent<Text>().color = Color.yellow;
            GameObject.Find("InputField_Nonce").transform.Find("Text (1)").GetComponent<Text> ().color = Color.yellow;
        }
        if(tutorialStage == 2){
            GameObject.Find("InputField_ProfitMargin").transform.Find("Text (1)").GetComponent<Text>().color = color1;
            GameObject.Find("InputField_Nonce").transform.Find("Text (1)").GetComponent<Text> ().color = color1;
            popuptext.text = "TUTORIAL:\n\nAt the top right:\n\nADD/REMOVE CURRENCY - Add or remove a currency from the user trade list\n\ntotal is your last known usd/rur/btc or  worth, this may not reflect the actual btc value of all your currencies\n\nYou can select what currency to display your total in with the dropdown\n\nDISPLAY USER TRADE LIST - display user created trade list\n\nAPI KEY/SECRET - This is where you enter your api key and api secret you get from Yobit in the 'API keys' section of your account. To do this log in to Yobit Exchange, select 'info & trade & deposits' from the dropdown list and click 'Create new key'\n\nUPDATE BALANCES - update your total balances from Yobit\n\nmax buy amount - the max amount of "+ h + " to spend on a single trade";
            GameObject.Find("ADDREMTEXT").GetComponent<Text> ().color = Color.yellow;
            GameObject.Find("TOTALText").GetComponent<Text> ().color = Color.yellow;
            GameObject.Find("Button_UserList").transform.Find("Text").GetComponent<Text>().color = Color.red;
            GameObject.Find("Button_UpdateBalance").transform.Find("Text").GetComponent<Text>().color = Color.red;
        }
        if(tutorialStage == 3){
            GameObject.Find("ADDREMTEXT").GetComponent<Text> ().color = color1;
            GameObject.Find("TOTALText").GetComponent<Text> ().color = color1;
            GameObject.Find("Button_UserList").transform.Find("Text").GetComponent<Text>().color = Color.black;
            GameObject.Find("Button_UpdateBalance").transform.Find("Text").GetComponent<Text>().color = Color.black;
            popuptext.text = "TUTORIAL:\n\nAt the lower left:\n\nLIST LENGTH - this is how many currencies can be traded at a time, max is 12\n\nMAX LENGTH - The maximum number of currencies you want to trade, currencies are auto rotated based on profibility\n\nAUTO LIST - Check this and the bot will automatically create you a trade list based off currency volume\n\nFULL CIRCLE - Will sell back to original base after successful sale\n\nALLOW TRANSFERS - If you are low on a needed base currency, it will automatically be transfered from another wallet\n\nWhat are RESERVES? Reserves are when the bot buys a currency but fails to sell it, the purchased value is stored and the bot will attempt to sell it later\n\nADD RESERVES - Check this and the bot will add reserved currencies to the trade list\n\nREMOVE RESERVES - Check this and the bot will remove a reserved currency from the trade list after it is sold\n\nDOUBLE RESERVES - Check this and the bot will still trade currencies that you have in reserves, uncheck it and the bot will refraine from trading these currencies until the reserves are sold\n\nPAUSE SELL - Will wait 2 seconds after buying before selling (Because server is updated every 2 sec)";
            GameObject[] objs = GameObject.FindGameObjectsWithTag("TutStage3");
            foreach(GameObject obj in objs) {
                obj.GetComponent<Text>().color = Color.yellow;
            }
        }
        if(tutorialStage == 4){
            GameObject[] objs = GameObject.FindGameObjectsWithTag("TutStage3");
            foreach(GameObject obj in objs) {
                obj.GetComponent<Text>().color = color1;
            }
            popuptext.text = "TUTORIAL:\n\nAt the lower right:\n\nFORCE ADD/REMOVE RESERVES - Here you can manually add or remove a currency to reserves\n\nDISPLAY LOG - Displays all transactions made\n\nDISPLAY RESERVES - Displays all currencies currently in the reserves list along with their stored value\n\nTRADE LIST - Display entire trade list that is being cycled";
        }
        if(tutorialStage == 5){
            popuptext.text = "QUICK KEYS:\n\n'Q' - Enable Quick Keys\n'I' - Update currency info\n'B' - Get Balances\n'V' - Retrieve values of each wallet in "+ h + "\n'P' - Find Profits\n'A' - Populate Trades List\n'L' - Show Complete Profit/ Loss List\n'U' - Show User Made Trade List\n'C' - Clean Trade Pairs\n'R' - Displays base currencies you are too low on\n'S' - Start";
        }
        if(tutorialStage == 6){
            tutorialStage = -1;
            popup.SetActive(false);
            UnityEngine.PlayerPrefs.SetInt("tutfinished",1);
            Debug.Log("tutfinished");
        }
        tutorialStage = tutorialStage + 1;
    }
    /// <summary>
    /// Uses the same cached children as TutorialGo but hides the input child. With a timer above 0,
    /// the popup closes after that many real-time seconds; the default of 0 keeps it open until
    /// ClosePopUp.
    /// </summary>
    public void openPopUp(string message, float timer = 0){
        // Activate Popup window.
        popup.SetActive(true);
        if(!popupText_wrap){
            popupText_wrap = popup.transform.GetChild(0);
        }
        if(!popuptext){
            popuptext = popupText_wrap.gameObject.GetComponent<Text> ();
        }
        if(!popupbutton_wrap){
            popupbutton_wrap = popup.transform.GetChild(2);
        }
        popupbutton_wrap.gameObject.SetActive(true);
        if(!popupinput_wrap){
            popupinput_wrap = popup.transform.GetChild(1);
        }
        popupinput_wrap.gameObject.SetActive(false);
        popuptext.text = message;
        if (timer > 0){
            StartCoroutine(delayPopUp(timer));
        }
    }
    public void ClosePopUp(){
        Debug.Log("ClosePopUp");
        popup.SetActive(false);
    }
    IEnumerator delayPopUp(float t){
        // WaitForSecondsRealtime ignores Time.timeScale, so the delay does not change when the
        // game's time scale is changed.
        yield return new WaitForSecondsRealtime(t);
        popup.SetActive(false);
    }
    
    /// <summary>
    /// An empty field is ignored. Otherwise the raw text is stored under "maxBuyAmount" + h, so
    /// each value of h keeps its own amount for set_comp and initializeVariables to reload.
    /// </summary>
    public void ChangeMaxAmount(){
        if (maxBuyAmountField.GetComponent<InputField>().text == ""){
            return;
        }
        maxBuyAmount = float.Parse(maxBuyAmountField.GetComponent<InputField>().text);
        UnityEngine.PlayerPrefs.SetString("maxBuyAmount" + h,maxBuyAmountField.GetComponent<InputField>().text);
        Debug.Log("Max (" + h + ") Buy Amount: " + maxBuyAmount);
    }
    
    public void UpdateNonce(){
        // int.Parse throws on text that is not a whole number, and the stored value is then left
        // as it was.
        nonce = int.Parse(nonceField.GetComponent<InputField>().text);
        UnityEngine.PlayerPrefs.SetInt("nonce",nonce);
    }
    public void addnonce100(){
        // Adds 100 to the counter and writes it to both the field and PlayerPrefs, so the next
        // start reloads the raised value.
        nonce += 100;
        nonceField.GetComponent<InputField>().text = nonce.ToString();
        UnityEngine.PlayerPrefs.SetInt("nonce",nonce);
    }
}
