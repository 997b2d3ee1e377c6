/*
 * Binds a pause panel of seven sliders to fields on a SkaffaTPSController so camera and aiming
 * values can be tuned while playing. On start it finds the controller if none was assigned. It
 * then copies the controller's values into the sliders and pushes them back through the change
 * handlers, so every label matches. Each handler sets one controller field and rewrites its label.
 * Escape toggles the panel, freezing game time and freeing the cursor while it is open.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CameraSettingsMenu : MonoBehaviour
{
    public GameObject menuPanel;
    public SkaffaTPSController tpsController;

    [Header("Sliders")]
    public Slider sensitivitySlider;
    public Slider aimSensitivitySlider;
    public Slider smoothingSlider;
    public Slider aimSmoothingSlider;
    public Slider springForceSlider;
    public Slider recoilAmountSlider;
    public Slider leanAngleSlider;

    [Header("Text Fields")]
    public TMP_Text sensitivityText;
    public TMP_Text aimSensitivityText;
    public TMP_Text smoothingText;
    public TMP_Text aimSmoothingText;
    public TMP_Text springForceText;
    public TMP_Text recoilAmountText;
    public TMP_Text leanAngleText;

    void Start()
    {
        // Every handler dereferences the controller, so setup stops here without it. The panel
        // then keeps whatever active state the scene gave it.
        if (tpsController == null)
        {
            tpsController = FindObjectOfType<SkaffaTPSController>();
            
            if (tpsController == null)
    {
        Debug.LogError("[Settings] TPS Controller niet gevonden!");
        return;
            }
        }

        InitializeSliders();
        menuPanel.SetActive(false); // Start met verborgen menu
    }

    /// <summary>
    /// Unity clamps a slider's value to its min and max, so a controller value outside the range is
    /// cut here and then written back to the controller by UpdateAllTexts. For example, a
    /// sensitivity of 5 with a slider maximum of 3 leaves both at 3.
    /// </summary>
    void InitializeSliders()
    {
        // Haal huidige waarden uit de TPS controller
        sensitivitySlider.value = tpsController.mouseSensitivity;
        aimSensitivitySlider.value = tpsController.aimSensitivity;
        smoothingSlider.value = tpsController.positionSmooth;
        aimSmoothingSlider.value = tpsController.aimPositionSmooth;
        springForceSlider.value = tpsController.springForce;
        recoilAmountSlider.value = tpsController.recoilAmount;
        leanAngleSlider.value = tpsController.leanAngle;

        UpdateAllTexts();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ToggleMenu();
        }
    }

    public void ToggleMenu()
    {
        menuPanel.SetActive(!menuPanel.activeSelf);
        // A time scale of 0 halts scaled time and physics, but Update still runs, so Escape can
        // still close the menu.
        Time.timeScale = menuPanel.activeSelf ? 0f : 1f;
        
        // Toon cursor wanneer menu open is
        if (menuPanel.activeSelf)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        else
        {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }

    public void OnSensitivityChanged(float value)
    {
        tpsController.mouseSensitivity = value;
        // F2 rounds to two decimals, so 1.236 shows as 1.24.
        sensitivityText.text = $"Mouse Sensitivity: {value:F2}";
    }

    public void OnAimSensitivityChanged(float value)
    {
        tpsController.aimSensitivity = value;
        aimSensitivityText.text = $"Aim Sensitivity: {value:F2}";
    }

    public void OnSmoothingChanged(float value)
    {
        tpsController.positionSmooth = value;
        smoothingText.text = $"Camera Smoothing: {value:F2}";
    }

    public void OnAimSmoothingChanged(float value)
    {
        tpsController.aimPositionSmooth = value;
        aimSmoothingText.text = $"Aim Smoothing: {value:F2}";
    }

    public void OnSpringForceChanged(float value)
    {
        tpsController.springForce = value;
        // F0 rounds to a whole number, so 12.6 shows as 13.
        springForceText.text = $"Spring Force: {value:F0}";
    }

    public void OnRecoilAmountChanged(float value)
    {
        tpsController.recoilAmount = value;
        recoilAmountText.text = $"Recoil Amount: {value:F2}";
    }

    public void OnLeanAngleChanged(float value)
    {
        tpsController.leanAngle = value;
        leanAngleText.text = $"Lean Angle: {value:F0}°";
    }

    void UpdateAllTexts()
    {
        // Calling the handlers instead of only setting text also stores each slider value in the
        // controller.
        OnSensitivityChanged(sensitivitySlider.value);
        OnAimSensitivityChanged(aimSensitivitySlider.value);
        OnSmoothingChanged(smoothingSlider.value);
        OnAimSmoothingChanged(aimSmoothingSlider.value);
        OnSpringForceChanged(springForceSlider.value);
        OnRecoilAmountChanged(recoilAmountSlider.value);
        OnLeanAngleChanged(leanAngleSlider.value);
    }
}
