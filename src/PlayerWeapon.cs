/*
 * Drives a player-held hitscan gun. Each frame, Update lets spread decay toward a floor, then
 * HandleWeaponInput blocks firing during a reload, in a safe zone or for the wrong faction before
 * handling semi-auto, full-auto or burst input. Each shot goes through TryFireWeapon, which checks
 * clip ammo and the per-round SKAFF cost. FireWeapon then spends a round, raises spread, plays
 * sound and effects, and casts one ray or eight pellet rays from the main camera. ProcessHit
 * scales headshot damage, damages any SkaffaTPSController above the hit collider, may grant SKAFF
 * rewards and places a pooled impact effect.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Player weapon system with hit detection and visual effects.
/// Handles shooting, reloading, and weapon visuals.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class PlayerWeapon : MonoBehaviour
{
    [Header("Weapon Settings")]
    public WeaponType weaponType = WeaponType.Pistol;
    public FiringMode firingMode = FiringMode.SemiAuto;
    public int damage = 10;
    /// <summary>
    /// Seconds between shots, added to Time.time in FireWeapon; 0.2 allows at most five shots per
    /// second in full-auto. Burst shots after the first are paced by burstInterval instead.
    /// </summary>
    public float fireRate = 0.2f;
    public int clipSize = 12;
    public float reloadTime = 1.5f;
    public int burstCount = 3;
    public float burstInterval = 0.08f;
    /// <summary>
    /// Rounds in the clip. Start overwrites any inspector value with clipSize, FireWeapon removes
    /// one per shot and Reload refills it from maxAmmo.
    /// </summary>
    public int currentAmmo;
    /// <summary>
    /// Reserve rounds outside the clip, drawn down by Reload and raised by AddAmmo; reload input is
    /// ignored while it is zero.
    /// </summary>
    public int maxAmmo = 120;
    public float maxRange = 100f;
    
    [Header("Spread")]
    public float baseSpread = 0.02f;
    public float aimSpread = 0.005f;
    public float movementSpreadMultiplier = 2f;
    public float maxSpread = 0.1f;
    public float spreadIncreasePerShot = 0.01f;
    /// <summary>
    /// Spread removed per second in Update; falling from maxSpread 0.1 to baseSpread 0.02 takes 1.6
    /// seconds.
    /// </summary>
    public float spreadRecoverySpeed = 0.05f;

    [Header("Recoil")]
    public float recoilAmount = 0.5f;
    public float recoilRecovery = 0.1f;
    public float recoilMaxAngle = 10f;
    public Vector2 recoilPattern = new Vector2(0.5f, 2f);

    [Header("References")]
    public SkaffaTPSController tpsController;
    public Transform muzzlePoint;
    public GameObject muzzleFlashPrefab; // Reference to the flash prefab
    public GameObject bulletImpactPrefab; // Reference to a bullet impact prefab
    public GameObject shellEjectionPrefab; // Reference to shell prefab
    public Transform shellEjectionPoint; // Reference to shell ejection point
    
    [Header("Audio")]
    public AudioClip[] fireSounds;
    public AudioClip reloadSound;
    public AudioClip emptySound;

    // Private state variables
    private bool isFiring = false;
    private bool isReloading = false;
    private float nextFireTime = 0f;
    private float currentSpread = 0f;
    private Vector3 recoilRotation = Vector3.zero;
    private AudioSource audioSource;
    /// <summary>
    /// Set from outside through SetCanShoot; checked before each input shot and between burst
    /// shots.
    /// </summary>
    private bool canShoot = true;
    /// <summary>
    /// True for the life of a FireBurst coroutine, so a second click cannot start an overlapping
    /// burst.
    /// </summary>
    private bool isBursting = false;
    private int remainingBurst = 0;
    private RaycastHit hit;  // Cached for performance
    private Ray ray;         // Cached for performance
    private GameObject impactEffect; // Cached for performance

    // Game balance variables
    public string requiredFaction = ""; // Leeg betekent geen factie vereist

    private GameObject currentFlash;
    private GameObject shellInstance;
    private const float SHELL_EJECTION_FORCE = 2f;
    private const float FLASH_DURATION = 0.05f;
    /// <summary>
    /// Size of the ring of reusable impact objects; with more hits than this inside the two-second
    /// display time, still-visible impacts get moved to newer hits.
    /// </summary>
    private const int MAX_IMPACT_POOL = 20;
    private const int SHOTGUN_PELLETS = 8;
    private const float SHOTGUN_SPREAD = 0.1f;
    // Object pool for impact effects to avoid instantiating/destroying them constantly
    private GameObject[] impactPool;
    private int impactPoolIndex = 0;

    void Start()
    {
        // Get components
        audioSource = GetComponent<AudioSource>();
        // RequireComponent normally provides the AudioSource; the fallback adds one with 3D linear
        // falloff out to 50 units.
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 1.0f; // 3D sound
            audioSource.maxDistance = 50f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
        }
        
        if (tpsController == null)
        {
            // Without an assigned controller, the nearest one on this object or its parents is
            // used; many later steps skip controller work while it is null.
            tpsController = GetComponentInParent<SkaffaTPSController>();
        }
        
        // Initialize ammo
        currentAmmo = clipSize;
        
        // Setup impact effect pool
        SetupImpactPool();
    }
    
    private void SetupImpactPool()
    {
        if (bulletImpactPrefab != null)
        {
            impactPool = new GameObject[MAX_IMPACT_POOL];
            for (int i = 0; i < MAX_IMPACT_POOL; i++)
            {
                // Instances are created once, unparented and inactive, so hits only move and
                // reactivate them.
                impactPool[i] = Instantiate(bulletImpactPrefab);
                impactPool[i].SetActive(false);
            }
        }
    }

    void Update()
    {
        // Update spread recovery
        if (currentSpread > (tpsController != null && tpsController.IsAiming() ? aimSpread : baseSpread))
        {
            // The floor is aimSpread while aiming, otherwise baseSpread. Spread is only lowered
            // toward it, never raised, so a value below the floor stays there until shots add to
            // it. Example: 0.06 at speed 0.05 drops to 0.055 after 0.1 s.
            currentSpread = Mathf.Max(
                tpsController != null && tpsController.IsAiming() ? aimSpread : baseSpread,
                currentSpread - (spreadRecoverySpeed * Time.deltaTime)
            );
        }
        
        // Handle input
        HandleWeaponInput();
    }
    
    private void HandleWeaponInput()
    {
        // While a Reload coroutine runs, all weapon input is ignored, including firing and a
        // second reload.
        if (isReloading)
            return;

        // Check if we're in a safe zone
        if (tpsController != null && tpsController.IsInSafeZone())
        {
            // GetMouseButtonDown limits the empty click to one per press, even in full-auto.
            if (Input.GetMouseButtonDown(0) && audioSource != null && emptySound != null)
                audioSource.PlayOneShot(emptySound);
            return;
        }
        
        // Check for correct faction
        if (!string.IsNullOrEmpty(requiredFaction))
        {
            // Without a controller the faction is null, which never equals a non-empty required
            // faction, so the weapon stays locked.
            string playerFaction = tpsController != null ? FactionManager.GetPlayerFaction(tpsController.GetPlayerId()) : null;
            if (playerFaction != requiredFaction)
            {
                if (Input.GetMouseButtonDown(0) && audioSource != null && emptySound != null)
                    audioSource.PlayOneShot(emptySound);
                return;
            }
        }
        
        // Get input based on firing mode
        if (Input.GetKeyDown(KeyCode.R) && currentAmmo < clipSize && maxAmmo > 0)
        {
            // Reload needs a clip below clipSize and reserve ammo. Returning here stops the same
            // frame from also firing.
            StartCoroutine(Reload());
            return;
        }

        switch (firingMode)
        {
            case FiringMode.SemiAuto:
                // One shot per press, and only once nextFireTime has passed.
                if (Input.GetMouseButtonDown(0) && canShoot && Time.time >= nextFireTime)
                    TryFireWeapon();
                break;
            
            case FiringMode.FullAuto:
                // Repeats on every frame the button is held, paced only by nextFireTime.
                if (Input.GetMouseButton(0) && canShoot && Time.time >= nextFireTime)
                    TryFireWeapon();
                break;
                
            case FiringMode.Burst:
                // canShoot and the fire time are checked only when the burst starts; FireBurst
                // paces the rest.
                if (Input.GetMouseButtonDown(0) && canShoot && Time.time >= nextFireTime && !isBursting)
                    StartCoroutine(FireBurst());
                break;
        }
    }
    
    private void TryFireWeapon()
    {
        // An empty clip plays the empty sound and delays the next attempt by 0.2 s, so holding
        // full-auto clicks about five times a second instead of every frame.
        if (currentAmmo <= 0)
        {
            // Play empty sound
            if (emptySound != null && audioSource != null)
                audioSource.PlayOneShot(emptySound);
                
            nextFireTime = Time.time + 0.2f;
            return;
        }

        // Ammo is checked before the cost, so an empty gun charges nothing. The cost is charged
        // against the device identifier before the shot, once per round.
        if (skaffCost > 0)
        {
            if (!EconomyManager.HasEnoughSKAFF(SystemInfo.deviceUniqueIdentifier, skaffCost))
            {
                // Niet genoeg SKAFF
                if (emptySound != null && audioSource != null)
                    audioSource.PlayOneShot(emptySound);
                nextFireTime = Time.time + 0.2f;
                return;
            }
            EconomyManager.SubtractSKAFF(SystemInfo.deviceUniqueIdentifier, skaffCost);
        }
        
        FireWeapon();
    }
    
    private void FireWeapon()
    {
        // Cooldown and ammo change first; the steps below only give feedback and run hit tests.
        nextFireTime = Time.time + fireRate;
        currentAmmo--;
        
        // Play fire sound
        if (fireSounds != null && fireSounds.Length > 0 && audioSource != null)
        {
            // Random.Range with int bounds excludes the upper bound, so any clip index can be
            // picked.
            AudioClip fireSound = fireSounds[Random.Range(0, fireSounds.Length)];
            audioSource.PlayOneShot(fireSound);
        }
        
        // Apply recoil to TPS controller
        if (tpsController != null)
        {
            // The shake scale is a fifth of recoilAmount, 0.1 at the default 0.5.
            tpsController.ApplyRecoil();
            tpsController.ApplyShake(recoilAmount * 0.2f);
        }
        
        // Increase spread
        currentSpread = Mathf.Min(currentSpread + spreadIncreasePerShot, maxSpread);
        
        // Apply visual effects
        if (muzzleFlashPrefab != null && muzzlePoint != null)
        {
            ShowMuzzleFlash();
        }

        // Eject shell casing
        if (shellEjectionPrefab != null && shellEjectionPoint != null)
        {
            EjectShell();
        }

        // Shotgun schiet meerdere pellets
        if (weaponType == WeaponType.Shotgun)
        {
            // Spread has already been raised, so every ray includes this shot's
            // spreadIncreasePerShot. A shotgun blast uses one round of ammo and one SKAFF charge
            // for all its pellets.
            FireShotgun();
        }
        else
        {
            FireBullet();
        }
    }
    
    /// <summary>
    /// The ray and hit are written into the shared cached fields on each shot; a miss adds nothing
    /// beyond the effects already played.
    /// </summary>
    private void FireBullet()
    {
        // Calculate ray with spread
        ray = GetRayWithSpread();
        
        // Raycast for hit detection
        if (Physics.Raycast(ray, out hit, maxRange))
        {
            // Process hit with default damage
            ProcessHit(hit.point, hit.normal, hit.collider);
        }
    }
    
    private void FireShotgun()
    {
        // Schiet meerdere pellets met verschillende spread
        for (int i = 0; i < SHOTGUN_PELLETS; i++)
        {
            // Each pellet adds SHOTGUN_SPREAD to the current spread before movement and aim
            // scaling.
            ray = GetRayWithSpread(SHOTGUN_SPREAD);
            
            // Damage is split so the pellets sum to damage. With 10 and 8 pellets, each gets 10/8
            // = 1 and the first 10%8 = 2 pellets get one extra, for 10 in total. With damage 5,
            // pellets 5 to 7 deal 0.
            if (Physics.Raycast(ray, out hit, maxRange))
            {
                // Process hit with per-pellet damage
                ProcessHit(hit.point, hit.normal, hit.collider, damage / SHOTGUN_PELLETS + (i < damage % SHOTGUN_PELLETS ? 1 : 0));
            }
        }
    }
    
    private void ProcessHit(Vector3 position, Vector3 normal, Collider hitCollider, int hitDamage = -1)
    {
        // -1 means no per-pellet value was passed, so full weapon damage applies; a pellet value
        // of 0 stays 0.
        if (hitDamage < 0)
            hitDamage = damage;
        
        // Check for headshot
        bool isHeadshot = hitCollider.CompareTag("PlayerHead") ||
                         hitCollider.name.ToLower().Contains("head") ||
                         hitCollider.name.ToLower().Contains("hoofd");

        // A headshot is the PlayerHead tag or a collider name containing head or hoofd in any
        // case. Damage is multiplied by 2.5 and rounded, so 10 becomes 25 and a 1-damage pellet
        // becomes 2, since Mathf rounds .5 to even.
        if (isHeadshot)
        {
            hitDamage = Mathf.RoundToInt(hitDamage * 2.5f);
        }
        
        // Check if we hit a player
        SkaffaTPSController targetPlayer = hitCollider.GetComponentInParent<SkaffaTPSController>();
        
        // Only colliders under a SkaffaTPSController take damage, and this weapon's controller id
        // is passed along as the attacker.
        if (targetPlayer != null)
        {
            // Deal damage to player
            targetPlayer.ReceiveDamage(hitDamage, tpsController.GetPlayerId());
            
            // Extra SKAFF reward for headshot
            if (isHeadshot)
            {
                // Headshot bonus is a fifth of the scaled damage with a floor of 2: 25 damage
                // gives 5.
                int bonus = Mathf.Max(2, hitDamage / 5);
                EconomyManager.AddSKAFF(SystemInfo.deviceUniqueIdentifier, bonus);
                // Visuele feedback
                if (tpsController != null)
                    tpsController.ApplyShake(0.2f);
            }
            else if (Random.value < 0.1f)
            {
                // Kleine kans op extra SKAFF voor treffer
                int bonus = Mathf.Max(1, hitDamage / 10);
                // A body hit has a 10% chance of a tenth of the damage, at least 1.
                EconomyManager.AddSKAFF(SystemInfo.deviceUniqueIdentifier, bonus);
            }

            // Kans op extra SKAFF bij treffer op vijand
            string targetId = targetPlayer.GetPlayerId();
            // Apart from those bonuses, a hit on a player FactionManager reports as an enemy has a
            // 25% chance of one more SKAFF.
            if (targetId != null && FactionManager.AreEnemies(tpsController.GetPlayerId(), targetId))
            {
                if (Random.value < 0.25f)
                    EconomyManager.AddSKAFF(SystemInfo.deviceUniqueIdentifier, 1);
            }
        }
        
        // Show impact effect
        ShowImpactEffect(position, normal, isHeadshot);
    }
    
    private Ray GetRayWithSpread(float additionalSpread = 0f)
    {
        float totalSpread = currentSpread + additionalSpread;
        
        // Add movement spread if player is moving
        if (tpsController != null && tpsController.controller.velocity.magnitude > 0.1f)
        {
            // Moving faster than 0.1 units per second multiplies spread; aiming then halves it,
            // with aimSpread as the floor. Example: 0.03 while moving with multiplier 2 gives
            // 0.06, and aiming brings it back to 0.03.
            totalSpread *= movementSpreadMultiplier;
        }
        
        // Reduce spread if player is aiming
        if (tpsController != null && tpsController.IsAiming())
        {
            totalSpread = Mathf.Max(aimSpread, totalSpread * 0.5f);
        }

        // The ray starts at the main camera, not the muzzle, so shots follow the view centre.
        Camera cam = Camera.main;
        Vector3 origin = cam.transform.position;
        Vector3 direction = cam.transform.forward;
        
        // Add spread
        direction += cam.transform.up * Random.Range(-totalSpread, totalSpread);
        direction += cam.transform.right * Random.Range(-totalSpread, totalSpread);
        // Each axis gets its own offset, so before normalising the shots fall in a square around
        // the centre.
        direction.Normalize();
        
        return new Ray(origin, direction);
    }
    
    private void ShowMuzzleFlash()
    {
        // Only one flash exists at a time; a new shot destroys the previous one early.
        if (currentFlash != null)
        {
            Destroy(currentFlash);
        }
        currentFlash = Instantiate(muzzleFlashPrefab, muzzlePoint.position, muzzlePoint.rotation);
        // Parenting keeps the flash on the muzzle as the gun moves; it gets a random roll and is
        // destroyed after FLASH_DURATION.
        currentFlash.transform.parent = muzzlePoint;
        currentFlash.transform.Rotate(0, 0, Random.Range(0, 360));
        Destroy(currentFlash, FLASH_DURATION);
    }
    
    private void EjectShell()
    {
        shellInstance = Instantiate(shellEjectionPrefab, shellEjectionPoint.position, shellEjectionPoint.rotation);
        Rigidbody shellRb = shellInstance.GetComponent<Rigidbody>();
        if (shellRb != null)
        {
            // The impulse pushes 2 to the right of the ejection point and 1 upward, plus a random
            // vector up to 0.5 long.
            Vector3 shellForce = shellEjectionPoint.right * SHELL_EJECTION_FORCE + Vector3.up * SHELL_EJECTION_FORCE * 0.5f + Random.insideUnitSphere * 0.5f;
            shellRb.AddForce(shellForce, ForceMode.Impulse);
            shellRb.AddTorque(Random.insideUnitSphere * 10f, ForceMode.Impulse);
        }
        // The casing is destroyed after five seconds whether or not it has a Rigidbody.
        Destroy(shellInstance, 5f);
    }
    
    private void ShowImpactEffect(Vector3 position, Vector3 normal, bool isHeadshot = false)
    {
        // Get impact from pool instead of instantiating a new one
        if (impactPool != null && impactPool.Length > 0)
        {
            GameObject impact = impactPool[impactPoolIndex];
            // Slots are handed out in turn, so the object reused here may still be showing an
            // earlier hit.
            impactPoolIndex = (impactPoolIndex + 1) % MAX_IMPACT_POOL;
            
            if (impact != null)
            {
                // The effect sits 0.01 units out along the surface normal and faces along it.
                impact.transform.position = position + normal * 0.01f;
                impact.transform.rotation = Quaternion.LookRotation(normal);
                
                // Extra effect voor headshot
                if (isHeadshot)
                {
                    // Both branches set scale and colour because a pooled object keeps whatever
                    // the previous hit left on it.
                    impact.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
                    // Maak impact effect wat roder voor headshots
                    ParticleSystem particleSystem = impact.GetComponent<ParticleSystem>();
                    if (particleSystem != null)
                    {
                        var main = particleSystem.main;
                        main.startColor = new Color(1f, 0.2f, 0.2f); // Red tint for headshot
                    }
                }
                else
                {
                    impact.transform.localScale = Vector3.one;
                    ParticleSystem particleSystem = impact.GetComponent<ParticleSystem>();
                    if (particleSystem != null)
                    {
                        var main = particleSystem.main;
                        main.startColor = Color.white;
                    }
                }
                
                // Each activation starts its own two-second timer.
                impact.SetActive(true);
                
                // Return to pool after delay
                StartCoroutine(DeactivateAfterDelay(impact, 2.0f));
            }
        }
    }
    
    private IEnumerator DeactivateAfterDelay(GameObject obj, float delay)
    {
        yield return new WaitForSeconds(delay);
        obj.SetActive(false);
    }
    
    private IEnumerator Reload()
    {
        // With no reserve the coroutine ends before setting isReloading, so input is not blocked.
        if (maxAmmo <= 0) yield break;
        isReloading = true;
        
        // Play reload sound
        if (reloadSound != null && audioSource != null)
        {
            audioSource.PlayOneShot(reloadSound);
        }
        
        // Wait for reload time
        yield return new WaitForSeconds(reloadTime);
        
        // Refill clip
        int ammoToReload = Mathf.Min(clipSize - currentAmmo, maxAmmo);
        // The clip takes the smaller of its gap and the reserve: a 12-round clip holding 5 with 4
        // in reserve ends at 9, with the reserve at 0.
        currentAmmo += ammoToReload;
        maxAmmo -= ammoToReload;
        
        isReloading = false;
    }
    
    private IEnumerator FireBurst()
    {
        isBursting = true;
        remainingBurst = burstCount;
        
        // Fires up to burstCount rounds burstInterval apart and stops early when the clip empties
        // or canShoot turns off. A round refused for lack of SKAFF still counts. Three rounds at
        // 0.08 s fire at 0, 0.08 and 0.16 s.
        while (remainingBurst > 0 && currentAmmo > 0 && canShoot)
        {
            TryFireWeapon(); // ook in burst geldt de SKAFF kost per kogel
            remainingBurst--;
            
            if (remainingBurst > 0)
            {
                yield return new WaitForSeconds(burstInterval);
            }
        }
        
        // Cleared only after the loop ends, which opens burst input again.
        isBursting = false;
    }

    public void AddAmmo(int amount)
    {
        // Adds to the reserve, not the clip; a reload moves it in.
        maxAmmo += amount;
    }

    /// <summary>
    /// Read on each input frame and between burst shots.
    /// </summary>
    public void SetCanShoot(bool value) { canShoot = value; }
    
    // Cost per round in SKAFF
    public int skaffCost = 0;

    public enum FiringMode { SemiAuto, FullAuto, Burst }
    
    public enum WeaponType { Pistol, Rifle, Shotgun }
}
