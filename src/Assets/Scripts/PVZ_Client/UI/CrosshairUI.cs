/*
 * Each frame decides whether a UI crosshair image is shown, either always or only while the linked
 * controller's IsAiming returns true.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Toont een crosshair altijd of alleen tijdens SkaffaTPSController aiming (RMB).
/// </summary>
public class CrosshairUI : MonoBehaviour
{
    [Tooltip("Image component voor het crosshair.")]
    public Image crosshairImage;
    [Tooltip("Toon crosshair alleen tijdens aiming mode.")]
    public bool onlyShowWhenAiming = true;
    [Tooltip("Verwijzing naar de ThirdPersonCamera.")]
    public SkaffaTPSController tpsController;

    /// <summary>
    /// Unity calls this when the component is added or reset in the editor, filling both references
    /// automatically.
    /// </summary>
    void Reset()
    {
        crosshairImage = GetComponentInChildren<Image>();
        tpsController = FindObjectOfType<SkaffaTPSController>();
    }

    void Update()
    {
        // If either reference is missing, the image keeps whatever state it last had.
        if (crosshairImage == null || tpsController == null)
            return;
        if (onlyShowWhenAiming)
            crosshairImage.enabled = tpsController.IsAiming();
        else
            crosshairImage.enabled = true;
    }
}
