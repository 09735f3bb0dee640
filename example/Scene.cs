// The host's part of the scene: every object the scripts find by name, with the component they
// take from it, and the values Unity's inspector would set on Core, AutoList and the link button.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class Scene
{
    static readonly string[] Texts = { "RightTextBox", "LeftTextBox", "timertext", "TOTALText", "highesttext", "codeversion", "ADDREMTEXT" };
    static readonly string[] Fields = { "InputField_MAXTIMER", "InputField_CurrencyName", "InputField_ProfitMargin", "InputField_ReservesCUR_Force",
        "InputField_ReservesBASE_Force (1)", "InputField_ReservesVALUE_Force (2)", "InputField_Nonce", "InputField_APIKEY", "InputField_APISECRET",
        "InputField_maxAmount", "InputField_TradeLength", "InputField_TradeLengthMax" };
    // Each toggle with the state the scene gives it before any saved choice is loaded.
    static readonly Dictionary<string, bool> Toggles = new Dictionary<string, bool> {
        { "Toggle_AutoList", true }, { "Toggle_FullCircle", false }, { "Toggle_AddReserves", false }, { "Toggle_RemoveReserves", false },
        { "Toggle_Double", false }, { "Toggle_Wait2", false }, { "Toggle_AllowTransfers", false }, { "Toggle_BlockAllTrades", false },
        { "Toggle_BlockROM", false }, { "Toggle_ImportTrades", false } };

    /// <summary>
    /// Every GameObject adds itself to Player's object list when it is constructed, so each object
    /// made here can be found by name straight away; a null parent leaves it at the root.
    /// </summary>
    static GameObject Make(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return go;
    }

    /// <summary>
    /// If T is a MonoBehaviour and the object is active in the hierarchy, AddComponent runs its
    /// Awake and OnEnable before this returns.
    /// </summary>
    static T Make<T>(string name, Transform parent = null) where T : Component, new() => Make(name, parent).AddComponent<T>();

    /// <summary>Builds the scene; Core wakes last, once everything it finds is there.</summary>
    public static Core Build()
    {
        foreach (var name in Texts) Make<Text>(name);
        foreach (var name in Fields) Make<InputField>(name);
        // GameObject.Find sees only objects active in the hierarchy, so these parents must already
        // have been made by the loop above and must still be active.
        foreach (var name in new[] { "InputField_ProfitMargin", "InputField_Nonce" })
            Make<Text>("Text (1)", GameObject.Find(name).transform);
        foreach (var name in new[] { "Button_UserList", "Button_UpdateBalance" })
            Make<Text>("Text", Make(name).transform);
        // The shared tag lets a script gather all three labels at once with
        // FindGameObjectsWithTag.
        foreach (var label in new[] { "Text_ListLength", "Text_MaxLength", "Text_AutoList" })
            Make<Text>(label).gameObject.tag = "TutStage3";
        foreach (var t in Toggles) Make<Toggle>(t.Key).isOn = t.Value;
        var drop = Make<Dropdown>("Dropdown_CompCurrency");
        // Option order fixes each index: 0 is USD, 1 RUR, 2 BTC.
        foreach (var option in new[] { "USD", "RUR", "BTC" }) drop.options.Add(new Dropdown.OptionData(option));

        // The popup is hidden before its children are added, so none of them is active in the
        // hierarchy. Find cannot reach the popup or its children, which is why the object itself
        // is handed to Player and Core.
        var popup = Make("Popup");
        popup.SetActive(false);
        Make<Text>("Text_Popup", popup.transform);
        Make<InputField>("InputField_Popup", popup.transform);
        Make("Buttons", popup.transform);
        Make("Button_Close", popup.transform);
        Player.popup = popup;

        var update = Make("Button_UpdatePC");
        var link = update.AddComponent<ObjEventHandler>();
        link.action = ObjEventHandler.ActionKind.Link;
        link.HttpLink = "http://www.studio.example/Apps/";
        var audio = Make<AudioSource>("Audio");

        var autolist = Make<AutoList>("AutoList");
        var coreObject = Make("Core");
        // Core is made inactive so that adding it does not wake it yet. Every field below is set
        // first, then SetActive(true) runs Awake and OnEnable with them in place.
        coreObject.SetActive(false);
        var core = coreObject.AddComponent<Core>();
        core.popup = popup;
        core.download_PC = Make("Button_DownloadPC");
        core.update_PC = update;
        core.download_android = Make("Button_DownloadAndroid");
        core.update_android = Make("Button_UpdateAndroid");
        core.import_trades = GameObject.Find("Toggle_ImportTrades").GetComponent<Toggle>();
        core.audiosource = audio;
        // These are empty clips, and the stub AudioSource ignores any clip it is given.
        core.dingSFX = new AudioClip();
        core.errorSFX = new AudioClip();
        core.boopSFX = new AudioClip();
        core.cashregSFX = new AudioClip();
        autolist.core = core;
        coreObject.SetActive(true);
        return core;
    }
}
