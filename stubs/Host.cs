// The host's part, shared by the example and the tests: it builds a world the way the game has one
// when a world is loaded, and runs the engine's frames as Unity's loop does.
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Host
{
    // Destroys the previous world, leaving the plugin's own object, and builds a new one.
    public static void Start()
    {
        foreach (GameObject old in GameObject.all.ToArray())
        {
            if (old.transform.parent == null && old.GetComponent<BaseUnityPlugin>() == null)
            {
                Object.Destroy(old);
            }
        }

        ZRoutedRpc.instance = new ZRoutedRpc();

        var rig = new GameObject("GameCamera", typeof(Camera), typeof(AudioListener));
        Part("SkyCamera", rig, typeof(Camera));
        rig.AddComponent<GameCamera>();

        Hud hud = new GameObject("Hud", typeof(RectTransform), typeof(Canvas)).AddComponent<Hud>();
        hud.m_crosshair = Part("Crosshair", hud.gameObject, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        hud.m_crosshair.transform.position = new Vector3(960f, 540f, 0f);
        hud.m_actionBarRoot = Part("ActionBar", hud.gameObject);
        hud.m_stealthBar = Part("StealthBar", hud.gameObject, typeof(Image)).GetComponent<Image>();
        hud.m_hidden = Part("Hidden", hud.gameObject);
        hud.m_targeted = Part("Targeted", hud.gameObject);
        hud.m_targetedAlert = Part("TargetedAlert", hud.gameObject);

        new GameObject("DamageText").AddComponent<DamageText>();

        var body = new GameObject("Player");
        Part("Collider", body, typeof(SphereCollider)).layer = LayerMask.NameToLayer("character");
        body.transform.GetChild(0).localPosition = new Vector3(0f, 1f, 0f);
        GameObject visual = Part("Visual", body, typeof(SkinnedMeshRenderer));
        Part("Hand", visual).transform.localPosition = new Vector3(0.3f, 1.4f, 0.2f);
        Player player = body.AddComponent<Player>();
        player.m_visual = visual;
        Player.m_localPlayer = player;

        var bolt = new GameObject("bolt", typeof(Projectile));
        bolt.GetComponent<Projectile>().m_rayRadius = 0.1f;
        bolt.SetActive(false);
        player.m_ammoItem = Item("Bolts", Skills.SkillType.None, new Attack { m_attackProjectile = bolt });
        player.GetInventory().GetAllItems().AddRange(new[]
        {
            Item("Crossbow", Skills.SkillType.Crossbows, Crossbow()),
            Item("Heavy crossbow", Skills.SkillType.Crossbows, Crossbow()),
            Item("Bow", Skills.SkillType.Bows, new Attack { m_attackOriginJoint = "Hand", m_recoilPushback = 10f }),
            player.m_ammoItem
        });
    }

    // One engine frame: every active behaviour's FixedUpdate, then Update, then LateUpdate.
    public static void Frame(float dt)
    {
        Time.deltaTime = dt;
        Time.time += dt;
        // FixedUpdate runs once per frame here with the frame's dt, and no Start message is sent.
        // Unity runs FixedUpdate on its own fixed step, zero or more times per frame, with
        // Time.deltaTime reading the fixed step, and calls Start before a behaviour's first
        // Update.
        foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
        {
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour != null && behaviour.enabled)
                {
                    behaviour.Call(message);
                }
            }
        }
    }

    private static GameObject Part(string name, GameObject parent, params Type[] components)
    {
        var part = new GameObject(name, components);
        part.transform.SetParent(parent.transform, false);
        return part;
    }

    private static Attack Crossbow() => new Attack
    {
        m_requiresReload = true,
        m_reloadTime = 2f,
        m_reloadAnimation = "reload_crossbow",
        m_attackOriginJoint = "Hand",
        m_attackRange = 0.5f,
        m_recoilPushback = 20f
    };

    private static ItemDrop.ItemData Item(string name, Skills.SkillType skill, Attack attack) => new ItemDrop.ItemData
    {
        m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_skillType = skill, m_attack = attack }
    };
}
