// Plain stand-in for Valheim's own classes: the fields the plug-in reads, and each method a patch
// targets doing the plain part of its work, so that the patches fire as they do in the game.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Game : MonoBehaviour
{
	// The game starts its world here; the stand-in's world is built before.
	public void Start()
	{
	}
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;
	public List<GameObject> m_prefabs = new();

	private void Awake() => instance = this;

	public int GetPrefabHash(GameObject prefab) => prefab.name.Replace("(Clone)", "").GetHashCode();
}

public class ZNetView : MonoBehaviour
{
	private ZDO m_zdo;

	// A new networked object: its ZDO holds the hash of the prefab it was made from.
	public void Awake() => m_zdo = new ZDO(ZNetScene.instance.GetPrefabHash(gameObject));

	public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
	private readonly int m_prefab;
	private long m_owner;

	public ZDO(int prefab) => m_prefab = prefab;

	public int GetPrefab() => m_prefab;

	// Owner 0 is this game; another player's game has another id.
	public void SetOwner(long uid) => m_owner = uid;
	/// <summary>
	/// In the game, IsOwner compares the owner id with this session's id, and owner 0 means no
	/// owner; this stub counts only 0 as its own and never sees a session id.
	/// </summary>
	public bool IsOwner() => m_owner == 0;
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;
	public List<StatusEffect> m_StatusEffects = new();
	public List<Recipe> m_recipes = new();
	public List<GameObject> m_items = new();

	private void Awake() => instance = this;

	public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
}

public class Recipe
{
	public ItemDrop m_item;
}

public class EffectList
{
	public EffectData[] m_effectPrefabs = new EffectData[0];

	public class EffectData
	{
		public GameObject m_prefab;
		public bool m_enabled = true;
		public int m_variant = -1;
		public bool m_attach;
	}

	// Instantiates the enabled entries of the variant asked for, in order, attaching those set to.
	public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, int variant = -1)
	{
		List<GameObject> created = new();
		foreach (EffectData data in m_effectPrefabs)
		{
			if (!data.m_enabled || (variant >= 0 && data.m_variant >= 0 && variant != data.m_variant))
				continue;
			GameObject instance = Object.Instantiate(data.m_prefab, basePos, baseRot);
			if (data.m_attach && baseParent != null)
				instance.transform.SetParent(baseParent);
			created.Add(instance);
		}
		return created.ToArray();
	}
}

public class HitData
{
	public Vector3 m_point;
	public int m_statusEffectHash;
	public Character m_attacker;

	public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
	private static readonly List<Character> s_characters = new();

	public EffectList m_hitEffects = new(), m_critHitEffects, m_backstabHitEffects, m_deathEffects;
	public bool m_boss;
	public bool m_tamed;
	private ZNetView m_nview;
	private Animator m_animator;
	private SEMan m_seman;

	private void Awake()
	{
		s_characters.Add(this);
		m_nview = GetComponent<ZNetView>();
		m_animator = GetComponent<Animator>();
		m_seman = new SEMan(this);
	}

	private void OnDestroy() => s_characters.Remove(this);

	public static List<Character> GetAllCharacters() => s_characters;

	// The characters of the other side within range of a point.
	internal static List<Character> EnemiesNear(Character attacker, Vector3 point, float range) =>
		s_characters.Where(c => c.IsPlayer() != attacker.IsPlayer() && Vector3.Distance(c.transform.position, point) <= range).ToList();

	public virtual bool IsPlayer() => false;
	public bool IsTamed() => m_tamed;
	public bool IsBoss() => m_boss;
	public bool IsOwner() => m_nview.GetZDO().IsOwner();
	public SEMan GetSEMan() => m_seman;

	// The game that runs the character takes the hit.
	public void Damage(HitData hit)
	{
		// A hit on a character this game does not own is dropped here. The game's Damage instead
		// sends the hit by RPC, so the owning game runs RPC_Damage wherever the hit began.
		if (IsOwner())
			RPC_Damage(0L, hit);
	}

	private void RPC_Damage(long sender, HitData hit)
	{
		m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
		if (hit.m_statusEffectHash != 0)
			m_seman.AddStatusEffect(hit.m_statusEffectHash);
	}

	public void Stagger(Vector3 forceDirection) => m_animator.Play("stagger");
	public bool IsStaggering() => m_animator.GetCurrentAnimatorStateInfo(0).IsTag("stagger");

	// A step of the game's time for this character.
	public void CustomFixedUpdate(float fixedDeltaTime)
	{
		m_seman.Update(fixedDeltaTime);
		m_animator.Update(fixedDeltaTime);
	}
}

public class Humanoid : Character
{
	public GameObject[] m_defaultItems, m_randomWeapon, m_randomArmor, m_randomShield;
	public ItemSet[] m_randomSets;
	public RandomItem[] m_randomItems;
	public EffectList m_perfectBlockEffect;

	public class ItemSet
	{
		public GameObject[] m_items;
	}

	public class RandomItem
	{
		public GameObject m_prefab;
	}
}

public class Player : Humanoid
{
	public EffectList m_dodgeEffects, m_perfectDodgeEffects, m_adrenalinePopEffects;

	public override bool IsPlayer() => true;
}

public class Ragdoll : MonoBehaviour
{
	public EffectList m_removeEffect;
}

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new();

	public class ItemData
	{
		public SharedData m_shared = new();

		public class SharedData
		{
			public EffectList m_hitEffect = new(), m_hitTerrainEffect, m_blockEffect, m_blockChargeEffects,
				m_startEffect, m_holdStartEffect, m_triggerEffect, m_trailStartEffect;
			public Attack m_attack = new(), m_secondaryAttack;
			public GameObject m_spawnOnHit, m_spawnOnHitTerrain;
			public StatusEffect m_attackStatusEffect, m_fullAdrenalineSE, m_perfectBlockStatusEffect;
		}
	}
}

public class Piece : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Container : MonoBehaviour { }

public class StatusEffect : Object
{
	public Sprite m_icon;
	public EffectList m_startEffects = new(), m_stopEffects = new();
	public float m_ttl;
	public float m_time;
	private Character m_character;
	private GameObject[] m_startEffectInstances;

	public int NameHash() => name.GetHashCode();
	public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

	// Its start effects play attached to the character, until it stops.
	public void Setup(Character character)
	{
		m_character = character;
		m_startEffectInstances = m_startEffects.Create(character.transform.position, Quaternion.identity, character.transform);
	}

	public void UpdateStatusEffect(float dt) => m_time += dt;
	public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

	public void Stop()
	{
		foreach (GameObject instance in m_startEffectInstances.Where(instance => instance != null))
			Object.Destroy(instance);
		m_stopEffects.Create(m_character.transform.position, Quaternion.identity);
	}
}

public class SE_Stats : StatusEffect
{
	public EffectList m_tickEffect;
}

public class SE_Burning : StatusEffect
{
	public EffectList m_tickEffect;
}

public class SE_Poison : StatusEffect
{
	public EffectList m_tickEffect;
}

public class SEMan
{
	public static readonly int s_statusEffectBurning = "Burning".GetHashCode(), s_statusEffectPoison = "Poison".GetHashCode(),
		s_statusEffectFrost = "Frost".GetHashCode(), s_statusEffectLightning = "Lightning".GetHashCode(),
		s_statusEffectSpirit = "Spirit".GetHashCode();

	private readonly Character m_character;
	private readonly List<StatusEffect> m_statusEffects = new();

	public SEMan(Character character) => m_character = character;

	public List<StatusEffect> GetStatusEffects() => m_statusEffects;

	// A status the character has already starts over.
	public StatusEffect AddStatusEffect(int nameHash)
	{
		StatusEffect se = m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
		if (se != null)
		{
			se.m_time = 0f;
			return se;
		}
		se = ObjectDB.instance.GetStatusEffect(nameHash)?.Clone();
		if (se == null)
			return null;
		m_statusEffects.Add(se);
		se.Setup(m_character);
		return se;
	}

	public void Update(float dt)
	{
		foreach (StatusEffect se in m_statusEffects.ToList())
		{
			se.UpdateStatusEffect(dt);
			if (se.IsDone())
			{
				m_statusEffects.Remove(se);
				se.Stop();
			}
		}
	}
}

public class Attack
{
	public EffectList m_hitEffect = new(), m_hitTerrainEffect, m_startEffect = new(), m_triggerEffect = new(),
		m_trailStartEffect = new(), m_burstEffect = new();
	public GameObject m_attackProjectile, m_spawnOnTrigger, m_spawnOnHit;
	public float m_attackRange = 1.5f;
	private Humanoid m_character;
	private ItemDrop.ItemData m_weapon;
	private float m_time;

	public bool Start(Humanoid character, ItemDrop.ItemData weapon)
	{
		(m_character, m_weapon, m_time) = (character, weapon, 0f);
		return true;
	}

	// The attack's clock: its start effects play as it begins.
	public void Update(float dt)
	{
		if (m_time == 0f)
			AtAttacker(m_startEffect);
		m_time += dt;
	}

	public void DoMeleeAttack()
	{
		AtAttacker(m_triggerEffect);
		foreach (Character target in Character.EnemiesNear(m_character, m_character.transform.position, m_attackRange))
		{
			Vector3 point = target.transform.position;
			m_weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity);
			m_hitEffect.Create(point, Quaternion.identity);
			target.Damage(new HitData
			{
				m_point = point, m_attacker = m_character,
				m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect?.NameHash() ?? 0,
			});
		}
	}

	public void DoAreaAttack()
	{
		DoMeleeAttack();
		DoNonAttack();
	}

	public void DoNonAttack()
	{
		if (m_spawnOnTrigger != null)
			Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, Quaternion.identity).GetComponent<Aoe>()?.Setup(m_character);
	}

	public void OnTrailStart() => AtAttacker(m_trailStartEffect);

	public void ProjectileAttackTriggered()
	{
		AtAttacker(m_triggerEffect);
		FireProjectileBurst();
	}

	// Effects that play on the attacker, following it.
	private void AtAttacker(EffectList effects) =>
		effects.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);

	public void FireProjectileBurst()
	{
		m_burstEffect.Create(m_character.transform.position, m_character.transform.rotation);
		Object.Instantiate(m_attackProjectile, m_character.transform.position, m_character.transform.rotation)
			.GetComponent<Projectile>().Setup(m_character);
	}
}

public class Projectile : MonoBehaviour
{
	public EffectList m_hitEffects = new(), m_hitWaterEffects, m_spawnOnHitEffects = new();
	public GameObject m_spawnOnHit;
	public List<GameObject> m_randomSpawnOnHit;
	private Character m_owner;

	public void Setup(Character owner) => m_owner = owner;

	// Lands: its hit effects, the hit, what it spawns on its owner's side, and it's gone.
	public void OnHit(Character target, Vector3 hitPoint)
	{
		m_hitEffects.Create(hitPoint, Quaternion.identity);
		target?.Damage(new HitData { m_point = hitPoint, m_attacker = m_owner });
		if (m_spawnOnHit != null)
		{
			m_spawnOnHitEffects.Create(hitPoint, Quaternion.identity);
			Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity).GetComponent<Aoe>()?.Setup(m_owner);
		}
		Object.Destroy(gameObject);
	}
}

public class Aoe : MonoBehaviour
{
	public EffectList m_hitEffects = new(), m_initiateEffect = new(), m_chainEffects;
	public GameObject m_spawnOnHitTerrain;
	public string m_statusEffect = "";
	public float m_radius = 3f;
	private Character m_owner;

	public void Setup(Character owner)
	{
		m_owner = owner;
		Initiate();
	}

	private void Initiate()
	{
		m_initiateEffect.Create(transform.position, Quaternion.identity);
		CustomFixedUpdate(0f);
	}

	// The stand-in's area hits each enemy within its radius at every update.
	public void CustomFixedUpdate(float fixedDeltaTime)
	{
		foreach (Character target in Character.EnemiesNear(m_owner, transform.position, m_radius))
			OnHit(target, target.transform.position);
	}

	private void OnHit(Character target, Vector3 hitPoint)
	{
		m_hitEffects.Create(hitPoint, Quaternion.identity);
		target.Damage(new HitData { m_point = hitPoint, m_attacker = m_owner, m_statusEffectHash = m_statusEffect.GetHashCode() });
	}
}

public class SpawnAbility : MonoBehaviour
{
	public EffectList m_spawnEffects, m_preSpawnEffects;
	public GameObject m_aoePrefab;
	public GameObject[] m_spawnPrefab;
}

public class GameCamera : MonoBehaviour
{
	public float m_shakeIntensity;

	public void AddShake(Vector3 point, float range, float strength, bool continous)
	{
		if (Vector3.Distance(point, transform.position) <= range)
			m_shakeIntensity += strength;
	}
}

public class Hud : MonoBehaviour
{
	public Image m_damageScreen;

	// The flash starts at full opacity; the game fades it out over the next frames.
	public void DamageFlash()
	{
		Color color = m_damageScreen.color;
		color.a = 1f;
		m_damageScreen.color = color;
	}
}

public class EnemyHud : MonoBehaviour
{
	public float m_maxShowDistance = 10f;
	public Dictionary<Character, HudData> m_huds = new();

	public class HudData
	{
		public Character m_character;
		public GameObject m_gui;
		public GameObject m_healthRoot;
	}

	// Keeps a HUD, with its health bar, for each living character near the player.
	public void UpdateHuds(Player player, float dt)
	{
		bool Near(Character character) =>
			Vector3.Distance(character.transform.position, player.transform.position) <= m_maxShowDistance;

		foreach (Character character in Character.GetAllCharacters().Where(c => c != player && Near(c) && !m_huds.ContainsKey(c)))
		{
			GameObject gui = new("EnemyHud", typeof(RectTransform));
			gui.transform.SetParent(transform);
			GameObject health = new("Health", typeof(RectTransform));
			health.transform.SetParent(gui.transform);
			((RectTransform)health.transform).sizeDelta = new Vector2(100f, 8f);
			m_huds.Add(character, new HudData { m_character = character, m_gui = gui, m_healthRoot = health });
		}
		foreach (KeyValuePair<Character, HudData> hud in m_huds.Where(hud => hud.Key == null || !Near(hud.Key)).ToList())
		{
			Object.Destroy(hud.Value.m_gui);
			m_huds.Remove(hud.Key);
		}
	}
}

public class VisEquipment : MonoBehaviour
{
	public GameObject m_rightItemInstance;

	public void SetWeaponTrails(bool enabled)
	{
		foreach (MeleeWeaponTrail trail in m_rightItemInstance.GetComponentsInChildren<MeleeWeaponTrail>())
			trail.Emit = enabled;
	}
}

public class MeleeWeaponTrail : MonoBehaviour
{
	public float _lifeTime = 1f;
	public List<float> _points = new();
	private float _time;

	public bool Emit { get; set; }

	// While it emits, each step adds a point; points older than _lifeTime fall off the end.
	public void CustomFixedUpdate(float deltaTime)
	{
		_time += deltaTime;
		if (Emit)
			_points.Add(_time);
		_points.RemoveAll(point => _time - point > _lifeTime);
	}
}
