// What the engine's scene and prefab files would hold, built in code: the MainMenu and Game scenes, the hunter, hider
// and bullet prefabs, and the WatchoutPrefabs catalog. Clips and the sprite are blank placeholders with plain names.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Register has to run before the engine starts a scene. It builds the bullet and both player
/// prefabs at once and stores the players in a WatchoutPrefabs asset under the resource name
/// "WatchoutPrefabs". It also gives the engine two builder callbacks that it runs later by scene
/// name. Player builds one avatar rig for both roles, and only the prefab that receives a bullet
/// gets a rifle. Component fields are filled through EngineHost.Set by field name, so those strings
/// must match the fields' declared names, such as UI_Lobby's private serialized fields.
/// </summary>
public static class ExampleScenes
{
    /// <summary>Registers both scenes and the catalog; soloRole ("hunter"/"hider") adds a WatchoutSoloRole to Game.</summary>
    public static void Register(string soloRole)
    {
        // The bullet is made first because the hunter's rifle takes it as ammo; the hider is given
        // null and so gets no rifle.
        var bullet = EngineHost.CreatePrefab("Bullet").AddComponent<WatchoutBullet>();
        var catalog = ScriptableObject.CreateInstance<WatchoutPrefabs>();
        catalog.hunter = Player<WatchoutPlayerHunter>("Hunter", bullet);
        catalog.hider = Player<WatchoutPlayerHider>("Hider", null);
        EngineHost.RegisterResource("WatchoutPrefabs", catalog);
        EngineHost.RegisterScene("MainMenu", BuildMainMenu);
        // The lambda captures soloRole, so every build of Game uses the role given here;
        // BuildMainMenu needs no argument and is passed as it is.
        EngineHost.RegisterScene("Game", () => BuildGame(soloRole));
    }

    private static GameObject Player<T>(string name, WatchoutBullet bullet) where T : WatchoutPlayerBase
    {
        GameObject root = EngineHost.CreatePrefab(name);
        var controller = root.AddComponent<CharacterController>();
        // The center at half the height (0.9 of 1.8) puts the capsule's bottom at the root's
        // origin, so the root stands on the ground.
        controller.center = new Vector3(0f, 0.9f, 0f);
        controller.radius = 0.4f;
        controller.height = 1.8f;
        // The hitbox is slightly larger than the controller capsule (radius 0.45 against 0.4,
        // height 1.9 against 1.8), and its bottom is also at 0, so it wraps the movement capsule.
        var hitbox = Child(root, "Hitbox", Vector3.zero).AddComponent<CapsuleCollider>();
        hitbox.center = new Vector3(0f, 0.95f, 0f);
        hitbox.radius = 0.45f;
        hitbox.height = 1.9f;
        // The flashlight and rifle are children of this eye-height object, so they follow its
        // rotation.
        GameObject head = Child(root, "Camera", new Vector3(0f, 1.6f, 0f));
        head.AddComponent<Camera>();
        var flashlight = Child(head, "Flashlight", Vector3.zero).AddComponent<Light>();
        flashlight.type = LightType.Spot;
        flashlight.enabled = false;
        if (bullet != null)
        {
            GameObject gun = Child(head, "Rifle", new Vector3(0.25f, -0.2f, 0.5f));
            var weapon = gun.AddComponent<WatchoutWeapon>();
            // The muzzle sits 0.4 in front of the rifle, and the rifle is offset right, down and
            // forward from the eye.
            EngineHost.Set(weapon, "muzzleFlash", Child(gun, "Muzzle", new Vector3(0f, 0f, 0.4f)).AddComponent<ParticleSystem>());
            EngineHost.Set(weapon, "shotSound", Clip("shot"));
            EngineHost.Set(weapon, "reloadSound", Clip("reload"));
            EngineHost.Set(weapon, "ammo", bullet);
            // A 4 by 4 pixel sprite is cut from the built-in white texture, with its pivot at the
            // centre.
            Sprite icon = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            icon.name = "rifle";
            EngineHost.Set(weapon, "feedIcon", icon);
        }
        // The player component is added last, so the controller, camera and rifle children already
        // exist when it is added.
        var player = root.AddComponent<T>();
        EngineHost.Set(player, "jumpSound", Clip("jump"));
        EngineHost.Set(player, "landSound", Clip("land"));
        return root;
    }

    private static void BuildMainMenu()
    {
        GameObject canvas = Canvas("MenuUI");
        var lobby = canvas.AddComponent<UI_Lobby>();
        EngineHost.Set(lobby, "nameInput", Ui(canvas, "name").AddComponent<TMP_InputField>());
        EngineHost.Set(lobby, "codeInput", Ui(canvas, "code").AddComponent<TMP_InputField>());
        EngineHost.Set(lobby, "joinCodeText", Text(canvas, "JoinCode"));
        EngineHost.Set(lobby, "statusText", Text(canvas, "Status"));
        // Each label maps to a field by lower-casing it and appending "Button", e.g. "Create"
        // becomes createButton.
        foreach (string button in new[] { "Create", "Join", "Role", "Ready", "Start", "Leave" })
            EngineHost.Set(lobby, button.ToLowerInvariant() + "Button", Ui(canvas, button).AddComponent<Button>());

        // The row is a separate prefab, not a child of the canvas; its text fields are public and
        // set directly, and the list receives it as UiPlayerPrefab.
        GameObject row = EngineHost.CreatePrefab("Row", typeof(RectTransform));
        var entry = row.AddComponent<UI_Player>();
        entry.playerName = Text(row, "Name");
        entry.playerRole = Text(row, "Role");
        entry.playerReady = Text(row, "Ready");
        var list = Ui(canvas, "Players").AddComponent<UI_PlayerListContainer>();
        EngineHost.Set(list, "UiPlayerPrefab", entry);
        EngineHost.Set(lobby, "playerList", list);
    }

    private static void BuildGame(string soloRole)
    {
        Canvas("GameUI");
        // A box 1 unit thick centred at -0.5 puts the floor's top face at y 0; the spawn points
        // sit 0.05 above it.
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f), false);
        // The hunter spawn faces +z (yaw 0) toward the hider spawn at z 5, and the hider spawn
        // faces back with yaw 180.
        Spawn("HunterSpawnPoint", new Vector3(0f, 0.05f, -5f), 0f);
        Spawn("HiderSpawnPoint", new Vector3(0f, 0.05f, 5f), 180f);
        // The goal and ammo box are triggers, while the floor and floodlight are solid.
        Box("Goal", new Vector3(0f, 1f, 2f), new Vector3(2f, 2f, 1f), true).AddComponent<WatchoutHiderGoal>();
        Box("AmmoBox", new Vector3(3f, 0.5f, -5f), Vector3.one, true).AddComponent<WatchoutAmmoBox>();

        // Behind the hunters' spawn slots, facing the field: a turn away for either of two hunters.
        GameObject flood = Box("Floodlight", new Vector3(0.8f, 1.25f, -7.5f), new Vector3(2.4f, 2.5f, 1f), false);
        flood.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        GameObject top = Child(flood, "Top", new Vector3(0f, 1.25f, 0f));
        foreach (float x in new[] { -0.3f, 0.3f })
            Child(top, "Lamp", new Vector3(x, 0.2f, 0.2f)).AddComponent<Light>().type = LightType.Spot;
        flood.AddComponent<WatchoutFloodlight>();

        if (soloRole != null)
        {
            var solo = new GameObject("SoloRole").AddComponent<WatchoutSoloRole>();
            // Any value other than "hider" gives Hunter, and Main lower-cases the argument before
            // it reaches here.
            EngineHost.Set(solo, "role", soloRole == "hider" ? WatchoutRole.Hider : WatchoutRole.Hunter);
        }
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        // Passing false keeps the local values, so localPosition is relative to the parent.
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static GameObject Box(string name, Vector3 position, Vector3 size, bool trigger)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return go;
    }

    private static void Spawn(string name, Vector3 position, float yaw)
    {
        // Spawn points are bare transforms; only their position and yaw carry meaning.
        new GameObject(name).transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
    }

    private static GameObject Canvas(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return go;
    }

    private static GameObject Ui(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static TMP_Text Text(GameObject parent, string name) => Ui(parent, name).AddComponent<TextMeshProUGUI>();

    /// <summary>
    /// The clip has 4410 mono samples at 44100 Hz, which is one tenth of a second, and it is not
    /// streamed.
    /// </summary>
    private static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);
}
