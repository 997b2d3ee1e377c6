/*
 * Shows a full-screen loading overlay whose visibility runs through a CanvasGroup and whose bar
 * and percentage follow the progress callers report. Awake makes sure the CanvasGroup exists,
 * resets the widgets and hides the object immediately. SetVisibility either switches alpha, input
 * and the active state at once or runs a fade coroutine that replaces any fade still running. It
 * also starts or stops the icon spin to match. Fades and spin use unscaled time, so they keep
 * moving while the game is paused.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LoadingScreen : MonoBehaviour
{
    [Header("UI Elements")]
    public Image backgroundImage;
    public Slider progressBar;
    public TextMeshProUGUI statusText;
    public TextMeshProUGUI percentageText;
    public GameObject loadingIcon;
    
    [Header("Animation Settings")]
    public float fadeInTime = 0.5f;
    public float fadeOutTime = 0.5f;
    public float iconRotationSpeed = 90f;
    
    [Header("Visual Settings")]
    public Color backgroundColor = new Color(0.1f, 0.1f, 0.15f, 1f);
    public Color progressBarColor = new Color(0.2f, 0.6f, 1f, 1f);
    
    /// <summary>
    /// Created in Awake if missing; every visibility change goes through its alpha, interactable
    /// and blocksRaycasts.
    /// </summary>
    private CanvasGroup canvasGroup;
    private bool isVisible = false;
    private Coroutine rotationCoroutine;
    /// <summary>
    /// Handle of the running fade, kept so SetVisibility can stop it.
    /// </summary>
    private Coroutine fadeCoroutine;
    
    private void Awake()
    {
        // Get or add canvas group
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
        
        // Set initial state
        InitializeUI();
        // Passing immediate bypasses the already-hidden check, so the object is deactivated even
        // though isVisible starts false.
        SetVisibility(false, true);
    }
    
    private void InitializeUI()
    {
        // Set up background
        if (backgroundImage != null)
        {
            backgroundImage.color = backgroundColor;
        }
        
        // Set up progress bar
        if (progressBar != null)
        {
            progressBar.value = 0f;
            Image fillImage = progressBar.fillRect?.GetComponent<Image>();
            if (fillImage != null)
            {
                fillImage.color = progressBarColor;
            }
        }
        
        // Set up text
        if (statusText != null)
        {
            statusText.text = "Loading...";
        }
        
        if (percentageText != null)
        {
            percentageText.text = "0%";
        }
    }
    
    public void SetVisibility(bool visible, bool immediate = false)
    {
        // A non-immediate call matching the current state does nothing, so repeated show calls do
        // not restart the fade.
        if (isVisible == visible && !immediate) return;
        isVisible = visible;
        
        // Een lopende fade (bijv. een fade-out die het object straks uitzet) maakt plaats voor de nieuwe
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }
        
        if (immediate)
        {
            canvasGroup.alpha = visible ? 1f : 0f;
            canvasGroup.interactable = visible;
            canvasGroup.blocksRaycasts = visible;
            gameObject.SetActive(visible);
        }
        else
        {
            if (visible)
            {
                // Coroutines can only start on an active object
                gameObject.SetActive(true);
            }
            fadeCoroutine = StartCoroutine(FadeCoroutine(visible));
        }
        
        // Start/stop icon rotation
        if (visible && loadingIcon != null)
        {
            // The null check keeps a second show from starting a second spin.
            if (rotationCoroutine == null)
            {
                rotationCoroutine = StartCoroutine(RotateLoadingIcon());
            }
        }
        else if (rotationCoroutine != null)
        {
            // Hiding, including a fade-out, stops the spin right away rather than after the fade.
            StopCoroutine(rotationCoroutine);
            rotationCoroutine = null;
        }
    }
    
    public void UpdateProgress(float progress, string status = null)
    {
        // For example, 0.456 shows 46%, and 1.3 is clamped to 1 and shows 100%.
        progress = Mathf.Clamp01(progress);
        
        // Update progress bar
        if (progressBar != null)
        {
            progressBar.value = progress;
        }
        
        // Update percentage text
        if (percentageText != null)
        {
            percentageText.text = $"{Mathf.RoundToInt(progress * 100)}%";
        }
        
        // Update status text if provided
        if (!string.IsNullOrEmpty(status) && statusText != null)
        {
            statusText.text = status;
        }
    }
    
    /// <summary>
    /// Unlike UpdateProgress, which keeps the old text for a null or empty status, this writes any
    /// value, including an empty one.
    /// </summary>
    public void SetStatus(string status)
    {
        if (statusText != null)
        {
            statusText.text = status;
        }
    }
    
    private IEnumerator FadeCoroutine(bool fadeIn)
    {
        if (fadeIn)
        {
            // Ensure the game object is active before fading in
            gameObject.SetActive(true);
        }
        
        // Starting from the current alpha lets an interrupted fade continue smoothly; reversing at
        // alpha 0.4 with fadeInTime 0.5 gives 0.7 after 0.25 s.
        float startAlpha = canvasGroup.alpha;
        float targetAlpha = fadeIn ? 1f : 0f;
        float duration = fadeIn ? fadeInTime : fadeOutTime;
        
        // Make interactable if fading in
        canvasGroup.interactable = fadeIn;
        // Input is switched at the start, so a screen that is fading out already lets clicks
        // through.
        canvasGroup.blocksRaycasts = fadeIn;
        
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = elapsed / duration;
            canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, t);
            yield return null;
        }
        
        // Sets the exact target even when the duration is zero or negative and the loop never
        // runs.
        canvasGroup.alpha = targetAlpha;
        
        // Deactivate after fade out
        if (!fadeIn)
        {
            // Deactivating ends the fade-out; a fade-in started later by SetVisibility reactivates
            // the object first.
            gameObject.SetActive(false);
        }
    }
    
    private IEnumerator RotateLoadingIcon()
    {
        // The loop also ends on its own once isVisible turns false.
        while (loadingIcon != null && isVisible)
        {
            loadingIcon.transform.Rotate(0, 0, iconRotationSpeed * Time.unscaledDeltaTime);
            yield return null;
        }
    }
}
