// A plain stand-in for the game's own classes, written from the plugin's calls: characters and the
// player with its reload queue, weapons and attacks, the camera, the HUD, damage texts and the
// routed RPCs of one machine. There is no network, animation, sound or rendering.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    private static uint lastId;

    private readonly ZDOID m_zdoid = new ZDOID(ZNet.GetUID(), ++lastId);
    private float m_backstabTime = -99999f;

    // Set by the host, as the game's AI would when the character notices its attacker.
    public bool m_alerted;
    public GameObject m_visual;
    // The last push the character got, such as a shot's recoil.
    public Vector3 m_pushForce;

    public ZDOID GetZDOID() => m_zdoid;
    public GameObject GetVisual() => m_visual;
    /// <summary>
    /// IsDead is always false here, as no health is kept; in the game a character dies when its
    /// health runs out.
    /// </summary>
    public bool IsDead() => false;

    /// <summary>
    /// The handler is called directly here, where the game sends the hit as an RPC to the
    /// character's owner.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    // A hit with a backstab bonus on a character that is not alerted is a sneak attack.
    private void RPC_Damage(long sender, HitData hit)
    {
        // Only a damage text comes of a hit here; the game's handler also takes the damage from
        // the character's health.
        float damage = hit.m_damage;
        if (hit.m_backstabBonus > 1f && !m_alerted)
        {
            m_backstabTime = Time.time;
            damage *= hit.m_backstabBonus;
        }
        DamageText.instance.ShowText(HitData.DamageModifier.Normal, hit.m_point, damage, this == Player.m_localPlayer);
    }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_ammoItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    // Attacks here end as soon as they trigger.
    public bool InAttack() => false;

    /// <summary>
    /// Every item goes to the right hand here, whatever its type, and no equip effects play; the
    /// game picks the slot from the item's type.
    /// </summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null)
        {
            UnequipItem(m_rightItem);
        }
        m_rightItem = item;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
    }

    // The game attacks with a copy of the weapon's attack.
    protected void StartAttack()
    {
        Attack attack = m_rightItem?.m_shared.m_attack.Clone();
        if (attack != null && attack.Start(this, m_rightItem))
        {
            attack.OnAttackTrigger();
        }
    }
}

public class Player : Humanoid
{
    public class MinorActionData
    {
        public enum ActionType
        {
            Reload
        }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
    }

    public static Player m_localPlayer;

    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private float m_actionQueuePause;
    private ItemDrop.ItemData m_weaponLoaded;
    private Vector3 m_moveDir;
    private bool m_run;
    private bool m_blocking;

    public float m_jogSpeed = 4f;
    public float m_runSpeed = 7f;
    public readonly Dictionary<Skills.SkillType, float> m_skillFactors = new Dictionary<Skills.SkillType, float>();

    public float GetSkillFactor(Skills.SkillType skill) => m_skillFactors.TryGetValue(skill, out float factor) ? factor : 0f;
    // No doodads (carts, ships) here.
    public object GetDoodadController() => null;
    public bool IsBlocking() => m_blocking;
    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();
    public bool InMinorAction() => m_actionQueue.Count > 0;

    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        data = m_actionQueue.FirstOrDefault();
        name = data != null ? data.m_type.ToString() : "";
        progress = data != null ? Mathf.Clamp01(data.m_time / data.m_duration) : 0f;
    }

    // The controller's input for this frame.
    public void SetControls(Vector3 movedir, bool attack, bool block, bool blockHold, bool jump, bool run, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        m_blocking = block;
        if (jump || dodge)
        {
            ClearActionQueue();
        }
        if (attack)
        {
            StartAttack();
        }
    }

    private void FixedUpdate()
    {
        float dt = Time.deltaTime;
        if (m_actionQueuePause > 0f)
        {
            m_actionQueuePause -= dt;
        }
        else if (m_actionQueue.Count > 0 && (m_actionQueue[0].m_time += dt) >= m_actionQueue[0].m_duration)
        {
            MinorActionData done = m_actionQueue[0];
            m_actionQueue.RemoveAt(0);
            if (done.m_type == MinorActionData.ActionType.Reload)
            {
                SetWeaponLoaded(done.m_item);
            }
        }

        UpdateWeaponLoading(GetCurrentWeapon(), dt);
        float speed = CheckRun(m_moveDir, dt) ? m_runSpeed * GetRunSpeedFactor() : m_jogSpeed * GetJogSpeedFactor();
        transform.position += m_moveDir * speed * dt;
    }

    // What isn't held doesn't stay loaded, and a weapon that needs a reload queues one.
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == m_weaponLoaded)
        {
            return;
        }

        SetWeaponLoaded(null);
        if (weapon != null && weapon.m_shared.m_attack.m_requiresReload && !m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload))
        {
            m_actionQueue.Add(new MinorActionData
            {
                m_type = MinorActionData.ActionType.Reload,
                m_item = weapon,
                m_duration = weapon.m_shared.m_attack.m_reloadTime
            });
        }
    }

    internal void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;

    // Run held while moving; in the game running cancels what is queued, a reload too.
    public bool CheckRun(Vector3 moveDir, float dt)
    {
        bool running = m_run && moveDir.magnitude > 0f;
        if (running)
        {
            ClearActionQueue();
        }
        return running;
    }

    public void ClearActionQueue() => m_actionQueue.Clear();

    // Both are 1 for a player without gear.
    private float GetJogSpeedFactor() => 1f;
    private float GetRunSpeedFactor() => 1f;
}

public class Skills
{
    public enum SkillType
    {
        None,
        Bows,
        Crossbows
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Attack
{
    public float m_launchAngle;
    public float m_recoilPushback;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 60f;
    public float m_attackHeight;
    public float m_attackRange;
    public float m_attackOffset;
    public string m_attackOriginJoint = "";
    public bool m_requiresReload;
    public float m_reloadTime;
    public string m_reloadAnimation = "";

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    // A player's weapon that needs a reload fires only when loaded, and firing unloads it.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (m_requiresReload && character is Player player)
        {
            if (!player.IsWeaponLoaded())
            {
                return false;
            }
            player.SetWeaponLoaded(null);
        }
        m_character = character;
        m_weapon = weapon;
        return true;
    }

    // Launches one bolt, the ammo's before the weapon's, and pushes the shooter back.
    public void OnAttackTrigger()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        ItemDrop.ItemData ammo = m_character.GetAmmoItem();
        GameObject prefab = ammo != null && ammo.m_shared.m_attack.m_attackProjectile != null ? ammo.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        // The bolt is a new object named after the prefab rather than an Object.Instantiate copy
        // of it as in the game, so the prefab's fields, m_rayRadius among them, are not carried
        // over and the new Projectile keeps their defaults.
        var projectile = new GameObject(prefab.name, typeof(Projectile));
        projectile.transform.position = spawnPoint;
        // The speed is the attack's own velocity straight along the aim, with no spread and no
        // skill factor as in the game.
        projectile.GetComponent<Projectile>().m_vel = aimDir * m_projectileVel;
        m_character.m_pushForce = -aimDir * m_recoilPushback;
    }

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform body = m_character.transform;
        Transform joint = string.IsNullOrEmpty(m_attackOriginJoint) ? null
            : Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst);
        Transform origin = joint != null ? joint : body;
        spawnPoint = origin.position + body.up * m_attackHeight + body.forward * m_attackRange + body.right * m_attackOffset;
        aimDir = Quaternion.AngleAxis(-m_launchAngle, Vector3.Cross(Vector3.up, body.forward)) * body.forward;
    }
}

public class Projectile : MonoBehaviour
{
    public float m_rayRadius;
    public Vector3 m_vel;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;
    public Camera m_skyCamera;
    public bool m_freeFly;
    private Camera m_camera;
    private AudioListener m_listner;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_listner = GetComponent<AudioListener>();
        m_skyCamera = transform.GetChild(0).GetComponent<Camera>();
    }

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    // The third-person camera, behind and above the local player, looking where it looks.
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        transform.position = player.transform.position + Vector3.up * 2f - player.transform.forward * 3f;
        transform.rotation = Quaternion.LookRotation(player.transform.forward);
        m_camera.fieldOfView = m_fov;
        m_skyCamera.fieldOfView = m_fov;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public Image m_crosshair;
    public GameObject m_actionBarRoot;
    public Image m_stealthBar;
    public GameObject m_hidden;
    public GameObject m_targeted;
    public GameObject m_targetedAlert;

    private void Awake() => instance = this;

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            UpdateActionProgress(Player.m_localPlayer);
        }
    }

    // The action bar shows while the player has an action in progress.
    private void UpdateActionProgress(Player player)
    {
        // Only the bar's visibility is set here; the game also fills in the action's name and its
        // progress.
        player.GetActionProgress(out string _, out float _, out Player.MinorActionData data);
        m_actionBarRoot.SetActive(data != null);
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Bonus
    }

    public static DamageText instance;

    // The texts shown, oldest first.
    public readonly List<(TextType type, Vector3 pos, string text)> m_texts = new List<(TextType, Vector3, string)>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register<ZPackage>("RPC_DamageText", RPC_DamageText);
    }

    // A damage modifier's text type has the same number.
    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player)
    {
        var pkg = new ZPackage();
        pkg.Write((int)type);
        pkg.Write(pos);
        pkg.Write(dmg.ToString(CultureInfo.InvariantCulture));
        pkg.Write(player);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_DamageText", pkg);
    }

    private void RPC_DamageText(long sender, ZPackage pkg)
    {
        var type = (TextType)pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        string text = pkg.ReadString();
        pkg.ReadBool();
        m_texts.Add((type, pos, text));
    }
}

public class HitData
{
    public enum DamageModifier
    {
        Normal
    }

    public float m_damage;
    public Vector3 m_point;
    public float m_backstabBonus = 1f;
    public ZDOID m_attacker;

    // The live character with the attacker's id.
    public Character GetAttacker() => Object.FindObjectsOfType<Character>().FirstOrDefault(c => c.GetZDOID().Equals(m_attacker));
}

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
}

public class ZNet
{
    // This peer's id; there are no others here.
    public static long GetUID() => 1L;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<string, System.Action<long, object[]>> m_functions = new Dictionary<string, System.Action<long, object[]>>();

    public void Register<T>(string name, System.Action<long, T> f)
        => m_functions[name] = (sender, p) => f(sender, (T)p[0]);

    public void Register<T, U, V>(string name, System.Action<long, T, U, V> f)
        => m_functions[name] = (sender, p) => f(sender, (T)p[0], (U)p[1], (V)p[2]);

    // Delivered at once, with this peer as sender, to everybody or this peer; a package arrives as a
    // copy read from its start. There is no network, so a call to another peer goes nowhere.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if ((targetPeerID == Everybody || targetPeerID == ZNet.GetUID()) && m_functions.TryGetValue(methodName, out var f))
        {
            f(ZNet.GetUID(), parameters.Select(p => p is ZPackage pkg ? pkg.Copy() : p).ToArray());
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public void SetPos(int pos) => m_stream.Position = pos;

    internal ZPackage Copy()
    {
        var copy = new ZPackage();
        copy.m_writer.Write(m_stream.ToArray());
        copy.SetPos(0);
        return copy;
    }
}

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst
    }

    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;

    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            Transform found = child.name == name ? child : FindChild(child, name, searchType);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
