/*
 * Main-menu settings popup. Show snapshots the current sound-effects, music and language settings
 * and syncs the toggles to them, while the toggle and flag handlers apply changes to the audio and
 * localization managers immediately. OnBack writes the snapshot back to undo those live changes,
 * whereas OnApplyClick only hides and keeps them. Hide reports a close to analytics and raises
 * onHide. The credits and account buttons hand off to other screens.
 */
using RentaBex.CrossPromo.Plugin.Domain;
using AsmodeeNet.Foundation;
using System;
using UnityEngine;
using UnityEngine.UI;

public class SettingsMainMenuPopup : MonoBehaviour
{
    [SerializeField] private ScreensManager screensManager;
    [SerializeField] private OpponentsDataPanel playerProfile;
    [SerializeField] private CreditsPopup creditsPopup;

    [SerializeField] private Toggle sfxToggle;
    [SerializeField] private Toggle musicToggle;
    [SerializeField] private Toggle enLangToggle;
    [SerializeField] private Toggle frLangToggle;
    [SerializeField] private Toggle itLangToggle;
    [SerializeField] private Toggle deLangToggle;
    [SerializeField] private Toggle esLangToggle;

    /// <summary>
    /// Snapshot taken in Show and restored by OnBack.
    /// </summary>
    private string languageInitial;
    private bool musicInitial;
    private bool sfxInitial;

    /// <summary>
    /// Hide and OnAccountClick invoke this directly, so a handler must be subscribed before either
    /// runs.
    /// </summary>
    public event Action onHide;

    public void Show()
    {
        gameObject.SetActive(true);

        sfxToggle.isOn = sfxInitial = AudioManager.instance.SfxEnable;
        musicToggle.isOn = musicInitial = AudioManager.instance.MusicEnable;

        languageInitial = LocalizationManager.Instance.CurrentLanguage;
        CheckCurrentLanguageFlag();
    }

    public void Hide()
    {
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "click_close", (Product)null);
        gameObject.SetActive(false);
        onHide();
    }

    private void CheckCurrentLanguageFlag()
    {
        // Every flag is cleared first so exactly one ends up on after the checks below.
        enLangToggle.isOn = false;
        frLangToggle.isOn = false;
        itLangToggle.isOn = false;
        deLangToggle.isOn = false;
        esLangToggle.isOn = false;

        if (languageInitial == "English")
        {
            enLangToggle.isOn = true;
        }
        else if (languageInitial == "French")
        {
            frLangToggle.isOn = true;
        }
        else if (languageInitial == "Italian")
        {
            itLangToggle.isOn = true;
        }
        else if (languageInitial == "German")
        {
            deLangToggle.isOn = true;
        }
        else
        {
            esLangToggle.isOn = true;
        }
    }

    public void OnUnlinkClick()
    {
        screensManager.UnlinkAccount(SteamManager.Instance.GetUserID());
    }

    public void OnSoundToggle(bool isOn)
    {
        AudioManager.instance.SfxEnable = isOn;
    }

    public void OnMusicToggle(bool isOn)
    {
        AudioManager.instance.MusicEnable = isOn;
    }

    public void OnApplyClick()
    {
        Hide();
    }

    public void OnCreditsClick()
    {
        // Hide runs after this and reports "main_menu", so that is the last screen sent to
        // analytics.
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("credits", "click_filter_featured", (Product)null);
        creditsPopup.Show();
        Hide();
    }

    public void OnAccountClick()
    {
        // Hides without calling Hide, so no close event is sent to analytics here, though onHide
        // is still raised.
        gameObject.SetActive(false);

        onHide();

        if (screensManager.IsLogged)
        {
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("player_profile", "click_account_settings", (Product)null);

            playerProfile.Show();
            playerProfile.SetupUserData();
        }
        else
        {
            screensManager.ShowConnectionScreen();
        }
    }

    public void OnBack()
    {
        AudioManager.instance.SfxEnable = sfxInitial;
        AudioManager.instance.MusicEnable = musicInitial;

        LocalizationManager.Instance.CurrentLanguage = languageInitial;

        Hide();
    }

    /// <summary>
    /// isOn is ignored, so the language switches whenever this handler runs, whether the toggle
    /// turned on or off.
    /// </summary>
    public void OnEn(bool isOn)
    {
        LocalizationManager.Instance.CurrentLanguage = "English";
    }

    public void OnFr(bool isOn)
    {
        LocalizationManager.Instance.CurrentLanguage = "French";
    }

    public void OnIt(bool isOn)
    {
        LocalizationManager.Instance.CurrentLanguage = "Italian";
    }

    public void OnDe(bool isOn)
    {
        LocalizationManager.Instance.CurrentLanguage = "German";
    }

    public void OnEs(bool isOn)
    {
        LocalizationManager.Instance.CurrentLanguage = "Spanish";
    }

    public void OnFlagClick(bool isOn, string flag)
    {
        // English is set first, so a code matching no case, such as "pt", leaves the language
        // English.
        LocalizationManager.Instance.CurrentLanguage = "English";

        switch (flag)
        {
            case "en":
                LocalizationManager.Instance.CurrentLanguage = "English";
                break;
            case "fr":
                LocalizationManager.Instance.CurrentLanguage = "French";
                break;
            case "it":
                LocalizationManager.Instance.CurrentLanguage = "Italian";
                break;
            case "de":
                LocalizationManager.Instance.CurrentLanguage = "German";
                break;
            case "es":
                LocalizationManager.Instance.CurrentLanguage = "Spanish";
                break;
        }
    }
}
