/*
 * Drives the in-game menu, which holds three mutually exclusive views: the button list, a volume
 * panel and a data-deletion confirmation. The Show/Hide helpers switch between these views, and
 * ShowMenuButtonListView acts as the reset back to the list. Save actions go to a
 * PurchaseButtonAreaController, found by FindObjectOfType when unassigned; each handler retries
 * that lookup, so a missing controller only causes a warning. Master volume lives in
 * AudioListener.volume and in PlayerPrefs under one key. Awake loads it, the slider applies it
 * live, and only the volume Back button writes it. Game exit and confirmed deletion both end by
 * loading the title scene.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// ゲーム画面のメニュー表示制御、ボタン処理を担当するメニューUI
/// </summary>
public class MenuScreenController : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key shared by SaveVolumeSetting and LoadVolumeSetting. Changing it leaves
    /// volumes saved under the old key unread.
    /// </summary>
    private const string MasterVolumeSaveKey = "MasterVolume";
    [Header("ゲーム進行セーブ")]
    [SerializeField] private PurchaseButtonAreaController purchaseButtonAreaController;

    [Header("シーン名")]
    [SerializeField] private string titleSceneName = "TitleScene";
    [Header("オートセーブ切替")]
    [SerializeField] private Button autoSaveToggleButton;
    [SerializeField] private TextMeshProUGUI autoSaveToggleButtonText;
    [SerializeField] private string autoSaveToggleOnText = "Autosave: ON ";
    [SerializeField] private string autoSaveToggleOffText = "Autosave: OFF ";

    [Header("メニューを開くボタン")]
    [SerializeField] private Button menuOpenButton;

    [Header("メニュー画面全体")]
    [SerializeField] private GameObject menuRoot;
    [SerializeField] private CanvasGroup menuCanvasGroup;

    [Header("メニュー内ボタンリスト")]
    [SerializeField] private GameObject menuButtonListRoot;
    [SerializeField] private Button volumeButton;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button gameExitButton;

    [Header("音量調整画面")]
    [SerializeField] private GameObject volumeSettingPanelRoot;
    [SerializeField] private Slider volumeSlider;
    [SerializeField] private Button volumeBackButton;

    private bool isMenuOpen;

    [Header("データ消去")]
    [SerializeField] private Button dataDeleteButton;
    [SerializeField] private GameObject dataDeleteConfirmPanelRoot;
    [SerializeField] private TextMeshProUGUI dataDeleteConfirmMessageText;
    [SerializeField] private Button dataDeleteYesButton;
    [SerializeField] private TextMeshProUGUI dataDeleteYesButtonText;
    [SerializeField] private Button dataDeleteNoButton;

    [SerializeField] private string dataDeleteConfirmMessage = "Erase data?";
    [SerializeField] private string dataDeleteYesButtonWaitingText = "OK";
    [SerializeField] private string dataDeleteYesButtonReadyText = "OK";
    /// <summary>
    /// Seconds of scaled time during which the Yes button stays disabled after the confirmation
    /// opens.
    /// </summary>
    [SerializeField] private float dataDeleteYesButtonUnlockSeconds = 5f;

    /// <summary>
    /// Handle of the running unlock countdown, kept so that reopening or hiding the confirmation
    /// can stop it. It is null when no countdown is running.
    /// </summary>
    private Coroutine dataDeleteYesUnlockCoroutine;

    /// <summary>
    /// メニュー操作用のListenerの登録
    /// </summary>
    private void Awake()
    {
        // Volume is loaded first, so the saved level reaches the AudioListener as soon as this
        // object wakes, whether or not the menu is ever opened.
        LoadVolumeSetting();

        if(purchaseButtonAreaController == null)
        {
            purchaseButtonAreaController = FindObjectOfType<PurchaseButtonAreaController>();
        }

        if (menuOpenButton != null)
        {
            menuOpenButton.onClick.AddListener(OpenMenu);
        }

        if (volumeButton != null)
        {
            volumeButton.onClick.AddListener(OnClickVolumeButton);
        }

        if (closeButton != null)
        {
            closeButton.onClick.AddListener(CloseMenu);
        }

        if (gameExitButton != null)
        {
            gameExitButton.onClick.AddListener(OnClickGameExitButton);
        }

        if (autoSaveToggleButton != null)
        {
            autoSaveToggleButton.onClick.AddListener(OnClickAutoSaveToggleButton);
        }

        if (dataDeleteButton != null)
        {
            dataDeleteButton.onClick.AddListener(OnClickDataDeleteButton);
        }

        if (dataDeleteYesButton != null)
        {
            dataDeleteYesButton.onClick.AddListener(OnClickDataDeleteYesButton);
        }

        if (dataDeleteNoButton != null)
        {
            dataDeleteNoButton.onClick.AddListener(OnClickDataDeleteNoButton);
        }

        if (volumeSlider != null)
        {
            volumeSlider.onValueChanged.AddListener(OnVolumeSliderValueChanged);
        }

        if (volumeBackButton != null)
        {
            volumeBackButton.onClick.AddListener(OnClickVolumeBackButton);
        }

        // These steps run after listener registration, so the menu starts hidden, the confirmation
        // panel is down and the autosave label matches the controller's state.
        RefreshAutoSaveToggleButtonText();
        HideDataDeleteConfirmPanel();

        CloseMenu();
    }
    /// <summary>
    /// メニュー開く
    /// </summary>
    public void OpenMenu()
    {
        isMenuOpen = true;

        if (menuRoot != null)
        {
            menuRoot.SetActive(true);
        }

        if (menuCanvasGroup != null)
        {
            menuCanvasGroup.alpha = 1f;
            menuCanvasGroup.interactable = true;
            menuCanvasGroup.blocksRaycasts = true;
        }

        // Opening always lands on the button list, and the autosave label is read back from the
        // controller on every open.
        ShowMenuButtonListView();
        RefreshAutoSaveToggleButtonText();
    }
    /// <summary>
    /// メニュー閉じる
    /// </summary>
    public void CloseMenu()
    {
        isMenuOpen = false;

        if (menuCanvasGroup != null)
        {
            menuCanvasGroup.alpha = 0f;
            menuCanvasGroup.interactable = false;
            menuCanvasGroup.blocksRaycasts = false;
        }

        if (menuRoot != null)
        {
            menuRoot.SetActive(false);
        }

        // Resetting the view on close means the next OpenMenu never shows a leftover volume or
        // confirmation panel, and any pending unlock countdown is stopped.
        ShowMenuButtonListView();
    }
    private void ShowMenuButtonListView()
    {
        if (menuButtonListRoot != null)
        {
            menuButtonListRoot.SetActive(true);
        }

        if (dataDeleteButton != null)
        {
            dataDeleteButton.gameObject.SetActive(true);
        }

        if (volumeSettingPanelRoot != null)
        {
            volumeSettingPanelRoot.SetActive(false);
        }

        // Hiding the confirmation also stops its countdown and disables Yes, so backing out
        // discards any delay already waited.
        HideDataDeleteConfirmPanel();
    }

    private void ShowVolumeSettingView()
    {
        if (menuButtonListRoot != null)
        {
            menuButtonListRoot.SetActive(false);
        }

        if (dataDeleteButton != null)
        {
            dataDeleteButton.gameObject.SetActive(false);
        }

        HideDataDeleteConfirmPanel();

        if (volumeSettingPanelRoot != null)
        {
            volumeSettingPanelRoot.SetActive(true);
        }

        if (volumeSlider != null)
        {
            // The slider is synced from the live volume without firing onValueChanged, so opening
            // the panel does not re-apply the volume through OnVolumeSliderValueChanged.
            volumeSlider.SetValueWithoutNotify(AudioListener.volume);
        }
    }
    private void OnClickVolumeButton()
    {
        ShowVolumeSettingView();
    }

    /// <summary>
    /// GameExit。先にセーブして titleへ
    /// </summary>
    private void OnClickGameExitButton()
    {
        if (purchaseButtonAreaController == null)
        {
            purchaseButtonAreaController = FindObjectOfType<PurchaseButtonAreaController>();
        }

        if (purchaseButtonAreaController != null)
        {
            purchaseButtonAreaController.SaveGame();
        }
        else
        {
            Debug.LogWarning("PurchaseButtonAreaController missing; save failed.        ");
        }

        // The title scene loads even when no controller was found and nothing was saved.
        SceneManager.LoadScene(titleSceneName);
    }
    private void OnClickDataDeleteButton()
    {
        if (menuButtonListRoot != null)
        {
            menuButtonListRoot.SetActive(false);
        }

        if (dataDeleteButton != null)
        {
            dataDeleteButton.gameObject.SetActive(false);
        }

        if (volumeSettingPanelRoot != null)
        {
            volumeSettingPanelRoot.SetActive(false);
        }

        // The other views are hidden before the confirmation shows, leaving only the confirmation
        // panel visible in the menu.
        ShowDataDeleteConfirmPanel();
    }

    private void ShowDataDeleteConfirmPanel()
    {
        if (dataDeleteConfirmPanelRoot != null)
        {
            dataDeleteConfirmPanelRoot.SetActive(true);
        }

        if (dataDeleteConfirmMessageText != null)
        {
            dataDeleteConfirmMessageText.text = dataDeleteConfirmMessage;
        }

        // Yes starts disabled with the waiting label. Any earlier countdown is stopped before a
        // new one starts, so opening the panel twice restarts the full delay rather than running
        // two timers.
        SetDataDeleteYesButtonInteractable(false);

        if (dataDeleteYesButtonText != null)
        {
            dataDeleteYesButtonText.text = dataDeleteYesButtonWaitingText;
        }

        if (dataDeleteYesUnlockCoroutine != null)
        {
            StopCoroutine(dataDeleteYesUnlockCoroutine);
            dataDeleteYesUnlockCoroutine = null;
        }

        dataDeleteYesUnlockCoroutine = StartCoroutine(DataDeleteYesUnlockCoroutine());
    }

    private void HideDataDeleteConfirmPanel()
    {
        if (dataDeleteConfirmPanelRoot != null)
        {
            dataDeleteConfirmPanelRoot.SetActive(false);
        }

        if (dataDeleteYesUnlockCoroutine != null)
        {
            StopCoroutine(dataDeleteYesUnlockCoroutine);
            dataDeleteYesUnlockCoroutine = null;
        }

        SetDataDeleteYesButtonInteractable(false);
    }

    private IEnumerator DataDeleteYesUnlockCoroutine()
    {
        float timer = 0f;

        // Time.deltaTime is scaled time, so the delay stretches with Time.timeScale and does not
        // advance while it is 0. An unlock time of zero or less skips the loop and unlocks at
        // once.
        while (timer < dataDeleteYesButtonUnlockSeconds)
        {
            timer += Time.deltaTime;
            yield return null;
        }

        SetDataDeleteYesButtonInteractable(true);

        if (dataDeleteYesButtonText != null)
        {
            dataDeleteYesButtonText.text = dataDeleteYesButtonReadyText;
        }

        // Clearing the handle on completion tells the Show and Hide paths there is no countdown
        // left to stop.
        dataDeleteYesUnlockCoroutine = null;
    }

    private void SetDataDeleteYesButtonInteractable(bool interactable)
    {
        if (dataDeleteYesButton == null)
        {
            return;
        }

        dataDeleteYesButton.interactable = interactable;
    }

    private void OnClickDataDeleteYesButton()
    {
        // Clicks that reach this handler while Yes is still locked are ignored. With no Yes button
        // assigned, the check is skipped.
        if (dataDeleteYesButton != null && !dataDeleteYesButton.interactable)
        {
            return;
        }

        if (purchaseButtonAreaController == null)
        {
            purchaseButtonAreaController = FindObjectOfType<PurchaseButtonAreaController>();
        }

        if (purchaseButtonAreaController != null)
        {
            purchaseButtonAreaController.DeleteGameSaveData();
        }
        else
        {
            Debug.LogWarning("PurchaseButtonAreaController missing; could not delete save.    ");
        }

        // The title scene loads after the deletion request whether or not a controller was found.
        SceneManager.LoadScene(titleSceneName);
    }

    private void OnClickDataDeleteNoButton()
    {
        ShowMenuButtonListView();
    }
    private void OnClickAutoSaveToggleButton()
    {
        if (purchaseButtonAreaController == null)
        {
            purchaseButtonAreaController = FindObjectOfType<PurchaseButtonAreaController>();
        }

        if (purchaseButtonAreaController == null)
        {
            Debug.LogWarning("PurchaseButtonAreaController missing; autosave failed.       ");
            return;
        }

        // After toggling, the label is refreshed by reading the state back from the controller
        // rather than assuming the new value.
        purchaseButtonAreaController.ToggleAutoSaveEnabled();
        RefreshAutoSaveToggleButtonText();
    }

    private void RefreshAutoSaveToggleButtonText()
    {
        if (autoSaveToggleButtonText == null)
        {
            return;
        }

        if (purchaseButtonAreaController == null)
        {
            purchaseButtonAreaController = FindObjectOfType<PurchaseButtonAreaController>();
        }

        // With no controller to ask, the label falls back to the ON text.
        bool isEnabled = true;

        if (purchaseButtonAreaController != null)
        {
            isEnabled = purchaseButtonAreaController.IsAutoSaveEnabled();
        }

        autoSaveToggleButtonText.text = isEnabled ? autoSaveToggleOnText : autoSaveToggleOffText;
    }

    private void OnVolumeSliderValueChanged(float value)
    {
        ApplyMasterVolume(value);
    }

    private void OnClickVolumeBackButton()
    {
        // Volume is saved only here. Slider moves change the volume live, but leaving the panel
        // any other way keeps the level in AudioListener without writing it to PlayerPrefs.
        SaveVolumeSetting();
        ShowMenuButtonListView();
    }

    /// <summary>
    /// Clamp01 keeps the listener volume between 0 and 1 whatever the slider range or stored value
    /// is; for example, a stored 1.4 is applied as 1.
    /// </summary>
    private void ApplyMasterVolume(float volume)
    {
        AudioListener.volume = Mathf.Clamp01(volume);
    }

    private void SaveVolumeSetting()
    {
        float volume = AudioListener.volume;

        if (volumeSlider != null)
        {
            // When a slider exists, its value takes priority over AudioListener.volume. The
            // clamped value is then written and re-applied so the stored and live volumes agree.
            volume = Mathf.Clamp01(volumeSlider.value);
        }

        PlayerPrefs.SetFloat(MasterVolumeSaveKey, volume);
        PlayerPrefs.Save();
        ApplyMasterVolume(volume);
    }

    private void LoadVolumeSetting()
    {
        // A missing key defaults to full volume, 1. The slider is set without notification, so
        // loading does not trigger OnVolumeSliderValueChanged.
        float volume = PlayerPrefs.GetFloat(MasterVolumeSaveKey, 1f);
        ApplyMasterVolume(volume);

        if (volumeSlider != null)
        {
            volumeSlider.SetValueWithoutNotify(volume);
        }
    }

    /// <summary>
    /// メニュー開中か
    /// </summary>
    /// <returns>メニュー開 = true / それ以外 false</returns>
    public bool IsMenuOpen()
    {
        return isMenuOpen;
    }
}
