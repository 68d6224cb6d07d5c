/*
 * Runs the title screen's start flow. Awake wires the start button to a click handler. The click
 * handler disables the button and starts a coroutine that plays the start sound, waits a delay,
 * and then loads the gameplay scene by name. The isStartingGame flag and the disabled button keep
 * repeated clicks from starting the sequence twice. When no sound source is assigned, one is added
 * to this object.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class TitleScreenController : MonoBehaviour
{
    [Header("タイトル画面ボタン")]
    [SerializeField]
    private Button gameStartButton;

    [Header("シーン名")]
    [SerializeField]
    private string gamePlaySceneName = "GamePlayScene";

    [Header("ゲームスタートボタン 効果音")]
    [SerializeField]
    private AudioSource gameStartSeAudioSource;

    [SerializeField]
    private AudioClip gameStartSeClip;

    [SerializeField, Range(0f, 1f)]
    private float gameStartSeVolume = 1f;

    [SerializeField]
    private float sceneChangeDelaySeconds = 0.25f;

    private bool isStartingGame;

    private void Awake()
    {
        EnsureGameStartSeAudioSource();

        if (gameStartButton != null)
        {
            gameStartButton.onClick.AddListener(OnClickGameStartButton);
        }
    }

    /// <summary>
    /// Whether it is assigned or added here, the source ends with playOnAwake and loop off, so it
    /// sounds only through PlayOneShot.
    /// </summary>
    private void EnsureGameStartSeAudioSource()
    {
        if (gameStartSeAudioSource != null)
        {
            gameStartSeAudioSource.playOnAwake = false;
            gameStartSeAudioSource.loop = false;
            return;
        }

        gameStartSeAudioSource = gameObject.AddComponent<AudioSource>();
        gameStartSeAudioSource.playOnAwake = false;
        gameStartSeAudioSource.loop = false;
    }

    private void OnClickGameStartButton()
    {
        if (isStartingGame)
        {
            return;
        }

        isStartingGame = true;

        if (gameStartButton != null)
        {
            gameStartButton.interactable = false;
        }

        StartCoroutine(GameStartSequence());
    }

    private IEnumerator GameStartSequence()
    {
        if (gameStartSeClip != null)
        {
            EnsureGameStartSeAudioSource();

            if (gameStartSeAudioSource != null)
            {
                gameStartSeAudioSource.PlayOneShot(gameStartSeClip, gameStartSeVolume);
            }
        }

        if (sceneChangeDelaySeconds > 0f)
        {
            // A realtime wait ignores Time.timeScale, so the 0.25-second default still passes at
            // timeScale 0; a zero or negative delay loads at once.
            yield return new WaitForSecondsRealtime(sceneChangeDelaySeconds);
        }

        SceneManager.LoadScene(gamePlaySceneName);
    }
}
