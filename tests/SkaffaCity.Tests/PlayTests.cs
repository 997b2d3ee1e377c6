/*
 * Drives the city scene frame by frame with simulated input and checks movement, camera, hotkey
 * UIs, weapons, damage, rewards and health storage against the shared backend. Tests advance time
 * with Frames, press keys and set axes through Input, and find scene objects such as "Player" and
 * "TargetPlayer" by name. Server effects are checked by polling backend output, the balance
 * endpoint, or the local profile read through Profile. Private members are reached by reflection
 * or through Set. Several assertions depend on exact frame counts and start positions.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class PlayTests : World
{
    static SkaffaTPSController Player() => Active("Player").GetComponent<SkaffaTPSController>();
    static GameObject Target() => Active("TargetPlayer");
    static int TargetHealth() => Target().GetComponent<Health>().CurrentHealth;
    /// <summary>
    /// Two frames after the tap let the press be seen and handled before the caller asserts.
    /// </summary>
    static void Tap(KeyCode key) { Input.Tap(key); Frames(2); }

    /// <summary>Turns the camera down by <paramref name="degrees"/> (one frame of mouse) and lets it settle.</summary>
    static void LookDown(float degrees)
    {
        // A single frame of negative Mouse Y turns the view down, and 120 frames let the camera
        // smoothing settle before the caller aims.
        Input.SetAxis("Mouse Y", -degrees);
        Frames(1);
        Input.SetAxis("Mouse Y", 0);
        Frames(120);
    }

    /// <summary>
    /// Reads the "skaff" field of the local profile as a long.
    /// </summary>
    static long LocalSkaff(string backend, string id) => (long)Profile(backend, id)["skaff"];

    [Fact]
    public void Player_walks_runs_jumps_aims_opens_settings_and_hotkey_uis_and_picks_up_items()
    {
        City(Running.SharedBackend);
        var player = Player();
        Input.SetAxis("Vertical", 1);
        Frames(30);
        // Thirty frames of walking must move the player between 1.5 and 2.5 along z; the same time
        // with shift held must add between 3 and 4.
        float walked = player.transform.position.z;
        Assert.InRange(walked, 1.5f, 2.5f);
        Input.Press(KeyCode.LeftShift);
        Frames(30);
        Input.Release(KeyCode.LeftShift);
        Input.SetAxis("Vertical", 0);
        Assert.InRange(player.transform.position.z - walked, 3f, 4f);
        // The walk crosses an item placed in the scene; it is logged as picked up, and the object
        // is gone one frame later.
        Assert.Contains("[Inv] Item toegevoegd.", Log);
        Frames(1);
        Assert.Null(Active("Item"));

        // A body collider around the player (as Unity's CharacterController is one) gives no second jump in the air.
        var bodyBox = player.gameObject.AddComponent<BoxCollider>();
        bodyBox.center = new Vector3(0, 1, 0);
        bodyBox.size = new Vector3(0.8f, 2, 0.8f);
        // The first jump must rise above 0.8 within 16 frames. The second tap comes mid-air and
        // must not lift the peak to 1.7, and 120 frames later the player must be back on the
        // floor.
        Tap(KeyCode.Space);
        Frames(16);
        Assert.True(player.transform.position.y > 0.8f);
        Tap(KeyCode.Space);
        float peak = 0;
        for (int i = 0; i < 60; i++) { Frames(1); peak = Mathf.Max(peak, player.transform.position.y); }
        Assert.True(peak < 1.7f, $"jumped again in the air, up to {peak}");
        Frames(120);
        Assert.Equal(0f, player.transform.position.y, 3);
        UnityEngine.Object.Destroy(bodyBox);

        var camera = Camera.main.transform;
        Frames(60);
        // At rest the camera sits 2 units above and 4 behind the player. Holding right mouse must
        // pull it within 3.2 of the player and show the crosshair, and releasing it hides the
        // crosshair.
        Assert.True(Vector3.Distance(camera.position, player.transform.position + new Vector3(0, 2, -4)) < 0.1f);
        var crosshair = Find<CrosshairUI>().crosshairImage;
        Assert.False(crosshair.enabled);
        Input.Press(KeyCode.Mouse1);
        Frames(60);
        Assert.True(player.IsAiming() && crosshair.enabled);
        Assert.True(Vector3.Distance(camera.position, player.transform.position) < 3.2f);
        Input.Release(KeyCode.Mouse1);
        Frames(2);
        Assert.False(crosshair.enabled);

        var scene = Find<GameScenePrefab>();
        // M, B, F and T open the mining, shop, faction and territory map UIs. One Escape closes
        // all four and opens the settings menu, which pauses time and shows the cursor; a second
        // Escape closes it and restores a time scale of 1.
        Tap(KeyCode.M);
        Tap(KeyCode.B);
        Tap(KeyCode.F);
        Tap(KeyCode.T);
        Assert.True(scene.miningUI.activeSelf && scene.shopUI.activeSelf && scene.factionUI.activeSelf && FactionWarManager.Instance.territoryMapUI.activeSelf);
        Tap(KeyCode.Escape);
        Assert.False(scene.miningUI.activeSelf || scene.shopUI.activeSelf || scene.factionUI.activeSelf || FactionWarManager.Instance.territoryMapUI.activeSelf);
        var settings = Find<CameraSettingsMenu>();
        Assert.True(settings.menuPanel.activeSelf);
        Assert.Equal(0f, Time.timeScale);
        Assert.True(Cursor.visible);
        Do("slide sensitivitySlider 1.5");
        Assert.Equal(1.5f, player.mouseSensitivity);
        // The label shows the sensitivity with two decimals.
        Assert.Equal("Mouse Sensitivity: 1.50", Text("sensitivityText"));
        Tap(KeyCode.Escape);
        Assert.False(settings.menuPanel.activeSelf);
        Assert.Equal(1f, Time.timeScale);

        var inventory = player.GetComponent<Inventory>();
        // Slot 0 already holds the item picked up earlier, so adding MaxSlots - 1 more fills the
        // inventory; walking over ExtraItem must then leave it in the scene.
        for (int i = 1; i < Inventory.MaxSlots; i++) Assert.True(inventory.AddItem(new GameObject("Steen").AddComponent<Item>()));
        var extra = new GameObject("ExtraItem");
        extra.transform.position = player.transform.position + new Vector3(0, 1, 3);
        extra.AddComponent<SphereCollider>().isTrigger = true;
        extra.AddComponent<Item>();
        Input.SetAxis("Vertical", 1);
        Frames(60);
        Input.SetAxis("Vertical", 0);
        Assert.NotNull(Active("ExtraItem"));
    }

    [Fact]
    public void Camera_follow_moves_toward_its_target_and_looks_at_it()
    {
        var target = new GameObject("target");
        target.transform.position = new Vector3(10, 0, 10);
        var follow = new GameObject("camera").AddComponent<CameraFollow>();
        follow.target = target.transform;
        Frames(120);
        // After 120 frames the camera must rest at the target plus (0,5,-10) and face the target.
        Assert.True(Vector3.Distance(follow.transform.position, new Vector3(10, 5, 0)) < 0.01f);
        Assert.True(Vector3.Distance(follow.transform.forward, (target.transform.position - follow.transform.position).normalized) < 0.01f);
    }

    [Fact]
    public void Hits_hurt_enemies_by_body_and_head_and_a_kill_rewards_penalises_respawns_and_resets_the_oven()
    {
        var backend = Running.Shared;
        string me = City(backend.Url);
        string token = NetworkManager.Instance.GetAuthToken();
        string device = SystemInfo.deviceUniqueIdentifier;
        Do("click factionButton1");
        var weapon = Active("Player").GetComponent<PlayerWeapon>();
        // Without spread growth each shot lands where the camera aims, so the hit zones below are
        // repeatable.
        weapon.spreadIncreasePerShot = 0;
        Frames(60);
        Until(() => TargetHealth() == 100, what: "target's health loaded");

        Tap(KeyCode.Mouse0);
        // The first shot hits the head for 25 (100 to 75) and uses one of 12 rounds; the headshot
        // bonus must raise local SKAFF above 1000.
        Assert.Equal(75, TargetHealth());
        Assert.Equal(11, weapon.currentAmmo);
        Until(() => LocalSkaff(backend.Url, device) > 1000, what: "headshot bonus");
        LookDown(4);
        Frames(15);
        Tap(KeyCode.Mouse0);
        // After looking down 4 degrees, the shot hits the body for 10 (75 to 65), which makes the
        // head hit 2.5 times a body hit.
        Assert.Equal(65, TargetHealth());

        // Faction 3, then 1 again while the player list fetched after the join of 3 is on its way: the shot right after hurts
        string list = $"GET {backend.Url}/api/v1/players?exclude=";
        // Counts occurrences of a line in the log as the number of split pieces minus one.
        int Count(string line) => Log.Split(line).Length - 1;
        int sent = Count("Verzoek verzenden: " + list);
        Until(() => Count("Verzoek verzenden: " + list) > sent, what: "player list requested");
        Do("click factionButton3");
        Frames(15);
        Tap(KeyCode.Mouse0);
        // Right after the switch to faction 3, the shot leaves the target at 65.
        Assert.Equal(65, TargetHealth());
        Until(() => Log.Contains("[TPS] Factie bijgewerkt op server: 3"), what: "faction 3 joined");
        sent = Count("Verzoek verzenden: " + list);
        int received = Count("Verzoek succesvol: " + list);
        Until(() => Count("Verzoek verzenden: " + list) > sent, what: "player list requested");
        Do("click factionButton1");
        // Faction 1 is chosen while a list request sent after the join of 3 is still pending; once
        // its reply arrives, the shot must hurt again (65 to 55).
        Until(() => Count("Verzoek succesvol: " + list) > received, what: "player list received");
        Tap(KeyCode.Mouse0);
        Assert.Equal(55, TargetHealth());
        // At (30,0,0) the target is in a safe zone, so 10 damage from this player leaves its
        // health at 55. The position is also set directly after the frames so that the check sees
        // exactly that point.
        Target().GetComponent<NetworkPlayer>().UpdatePosition(new Vector3(30, 0, 0), Quaternion.identity, 1);
        Frames(60);
        Target().transform.position = new Vector3(30, 0, 0);
        Assert.True(Target().GetComponent<SkaffaTPSController>().IsInSafeZone());
        Target().GetComponent<SkaffaTPSController>().ReceiveDamage(10, me);
        Assert.Equal(55, TargetHealth());
        Target().GetComponent<NetworkPlayer>().UpdatePosition(new Vector3(0, 0, 12), Quaternion.identity, 1);
        Frames(120);

        // At 5 health the next body shot kills. The balance change, the death-penalty log and the
        // reward POST show the kill's economy effects, and the target must come back at full
        // health at (0,0,12).
        Target().GetComponent<Health>().SetHealthFromNetwork(5);
        long before = (long)JObject.Parse(Running.Call("GET", backend.Url + "/api/v1/economy/balance", token: token))["balance"];
        Frames(15);
        Tap(KeyCode.Mouse0);
        Until(() => Log.Contains("[TPS] Death penalty applied"), what: "death penalty");
        backend.WaitForOutput("POST /api/v1/economy/reward -> 200");
        long after = (long)JObject.Parse(Running.Call("GET", backend.Url + "/api/v1/economy/balance", token: token))["balance"];
        Assert.NotEqual(before, after);
        Assert.Equal(100, TargetHealth());
        Assert.Equal(new Vector3(0, 0, 12), Target().transform.position);
        // Polls the target's profile until a lastOvenReset value has been written.
        Until(() => Running.Call("GET", backend.Url + "/skaffacity/api/profile.php?player_id=target").Contains("\"lastOvenReset\":\"20"), what: "oven reset");
    }

    [Fact]
    public void Weapon_modes_ammo_reload_spread_shotgun_safe_zone_and_skaff_cost()
    {
        var backend = Running.Shared;
        City(backend.Url);
        Do("click factionButton1");
        var weapon = Active("Player").GetComponent<PlayerWeapon>();
        Frames(60);
        // currentSpread is private, so it is read by reflection to watch spread grow and recover.
        FieldInfo spread = typeof(PlayerWeapon).GetField("currentSpread", BindingFlags.Instance | BindingFlags.NonPublic);

        weapon.currentAmmo = 1;
        Tap(KeyCode.Mouse0);
        Assert.Equal(0, weapon.currentAmmo);
        Frames(20);
        // With the magazine empty, a second trigger pull fires nothing.
        Tap(KeyCode.Mouse0);
        Assert.Equal(0, weapon.currentAmmo);
        Tap(KeyCode.R);
        Frames(60);
        // The reload is still running after 60 frames and has finished by 100, refilling 12 rounds
        // and leaving 108 in reserve.
        Assert.Equal(0, weapon.currentAmmo);
        Frames(40);
        Assert.Equal(12, weapon.currentAmmo);
        Assert.Equal(108, weapon.maxAmmo);

        weapon.firingMode = PlayerWeapon.FiringMode.FullAuto;
        Input.Press(KeyCode.Mouse0);
        Frames(30);
        Input.Release(KeyCode.Mouse0);
        // Thirty frames with the trigger held fire 3 rounds (12 to 9) in full auto. Spread is
        // above base right after and back at base 60 frames later.
        Assert.Equal(9, weapon.currentAmmo);
        Assert.True((float)spread.GetValue(weapon) > weapon.baseSpread);
        Frames(60);
        Assert.Equal(weapon.baseSpread, (float)spread.GetValue(weapon), 4);

        weapon.firingMode = PlayerWeapon.FiringMode.Burst;
        Frames(20);
        Tap(KeyCode.Mouse0);
        Frames(20);
        // A single tap in burst mode fires three rounds, 9 to 6.
        Assert.Equal(6, weapon.currentAmmo);

        weapon.firingMode = PlayerWeapon.FiringMode.SemiAuto;
        weapon.weaponType = PlayerWeapon.WeaponType.Shotgun;
        weapon.damage = 16;
        // The target stands 1 unit ahead and the camera looks 30 degrees down, so the pellets hit
        // the target.
        Target().GetComponent<NetworkPlayer>().UpdatePosition(new Vector3(0, 0, 1), Quaternion.identity, 1);
        Frames(120);
        LookDown(30);
        Target().GetComponent<Health>().SetHealthFromNetwork(100); // the pistol shots above hit at random; the pellets must not kill
        int health = TargetHealth();
        Tap(KeyCode.Mouse0);
        int lost = health - TargetHealth();
        // damage 16 over 8 pellets: 2 a body pellet, 5 (2.5x) a head pellet
        bool pellets = Enumerable.Range(0, 9).Any(head => Enumerable.Range(0, 9 - head).Any(body => head * 5 + body * 2 == lost));
        Assert.True(lost > 0 && pellets, $"shotgun took {lost}");
        weapon.weaponType = PlayerWeapon.WeaponType.Pistol;

        int ammo = weapon.currentAmmo;
        // A cost no account can pay blocks both semi-auto and burst shots, so the ammo count stays
        // the same.
        weapon.skaffCost = 1000000;
        Frames(20);
        Tap(KeyCode.Mouse0);
        Frames(20);
        Tap(KeyCode.Mouse0);
        Assert.Equal(ammo, weapon.currentAmmo);
        weapon.firingMode = PlayerWeapon.FiringMode.Burst;
        Frames(20);
        Tap(KeyCode.Mouse0);
        Frames(20);
        Assert.Equal(ammo, weapon.currentAmmo);
        weapon.firingMode = PlayerWeapon.FiringMode.SemiAuto;
        string device = SystemInfo.deviceUniqueIdentifier;
        weapon.skaffCost = 10;
        long skaff = LocalSkaff(backend.Url, device);
        // Waits until the cached SKAFF balance covers the 10 cost before firing, then the shot
        // uses one round.
        Until(() => EconomyManager.HasEnoughSKAFF(device, 10), what: "SKAFF cache");
        Frames(20);
        Tap(KeyCode.Mouse0);
        Assert.Equal(ammo - 1, weapon.currentAmmo);
        // Local SKAFF must fall to at most 10 below the earlier value, with up to 20 gained in the
        // meantime still allowed.
        Until(() => LocalSkaff(backend.Url, device) <= skaff - 10 + 20, what: "shot paid");
        weapon.skaffCost = 0;

        // At (30,0,0) the player is in the safe zone, so the trigger fires nothing.
        Active("Player").transform.position = new Vector3(30, 0, 0);
        Frames(20);
        Tap(KeyCode.Mouse0);
        Assert.Equal(ammo - 1, weapon.currentAmmo);
    }

    [Fact]
    public void Health_heals_to_its_maximum_resets_and_falls_back_to_the_local_db_when_the_server_fails()
    {
        var backend = Running.Shared;
        City(backend.Url);
        var health = Active("Player").GetComponent<Health>();
        Until(() => health.CurrentHealth == 100, what: "health loaded");
        health.TakeDamage(30, "x");
        health.Heal(10);
        // 100 - 30 + 10 gives 80, and a heal of 1000 is capped at the maximum of 100.
        Assert.Equal(80, health.CurrentHealth);
        health.Heal(1000);
        Assert.Equal(100, health.MaxHealth);
        Assert.Equal(100, health.CurrentHealth);
        Until(() => backend.Output.Contains("POST /api/v1/players/attributes -> 200"), what: "server sync");

        // An unreachable server with no reconnect attempts makes the health sync fall back to the
        // local database, which must then hold 60 (100 - 40).
        NetworkManager.Instance.SetServerUrl($"http://127.0.0.1:{FreePort.Tcp()}");
        NetworkManager.Instance.reconnectAttempts = 0;
        Frames(30);
        ClearLog();
        health.TakeDamage(40, "x");
        Until(() => Log.Contains("[Health] Local DB sync OK"), what: "local fallback");
        Until(() => (int)Profile(backend.Url, SystemInfo.deviceUniqueIdentifier)["health"] == 60, what: "health in the local DB");
        // A reset restores 100 and is also written to the local database.
        health.ResetHealth();
        Assert.Equal(100, health.CurrentHealth);
        Until(() => Log.Contains("[Health] Reset local DB sync OK"), what: "reset stored");

        // A player whose profile cannot be loaded starts at full health, not at zero.
        Set(DatabaseManager.Instance, "BaseUrl", $"http://127.0.0.1:{FreePort.Tcp()}/skaffacity/api/");
        // The controller is added while the object is inactive and is disabled before activation,
        // so its health component loads its profile from the dead url without the controller's
        // per-frame logic running.
        var other = new GameObject("Speler2");
        other.SetActive(false);
        other.AddComponent<SkaffaTPSController>().enabled = false;
        other.SetActive(true);
        Until(() => Log.Contains("[Health] Load error"), what: "profile load failed");
        Assert.Equal(100, other.GetComponent<Health>().CurrentHealth);
    }
}
